/*
 * Immutable result of an integrity check, which can carry the computed hash and a publisher name.
 */
namespace PelteRex.Core.Download;

public sealed record IntegrityVerdict(IntegrityVerdictKind Kind, string ChineseMessage,
    string? ActualSha256 = null, string? PublisherName = null)
{
    /// <summary>
    /// Passes only for the Verified kind; any other kind fails.
    /// </summary>
    public bool Passed => Kind == IntegrityVerdictKind.Verified;
}
