namespace PelteRex.Core.Download;

/// <summary>
/// Provenance and trust-basis evidence for one concrete download artifact. This is not a
/// media-identity verdict and never promises digest or signature checks exist.
/// </summary>
public sealed record TrustBasis(
    TrustBasisKind Kind,
    string Detail,
    string ObservedDate)
{
    /// <summary>
    /// True when the trust basis is anything other than unverified.
    /// </summary>
    public bool IsEstablished => Kind != TrustBasisKind.Unverified;

    /// <summary>
    /// Kinds without a case here, Unverified among them, get the not-established text. A kind added
    /// later would show that text even though IsEstablished reports true.
    /// </summary>
    public string ChineseText => Kind switch
    {
        TrustBasisKind.OfficialSignedInstaller => "官方签名安装包",
        TrustBasisKind.OfficialReleaseManifest => "官方发布清单",
        TrustBasisKind.VendorPublishedHashList => "厂商公布哈希",
        _ => "未建立信任依据",
    };
}
