namespace PelteRex.Core.Download;

public sealed record IntegrityVerdict(IntegrityVerdictKind Kind, string ChineseMessage,
    string ActualSha256, string PublisherName)
{
    /// <summary>
    /// Only Verified passes; every other verdict kind fails.
    /// </summary>
    public bool Passed => Kind == IntegrityVerdictKind.Verified;
}
