namespace PelteRex.Platform.Windows.Desktop;

/// <summary>
/// Canonical, strict intent for opening a previously downloaded installer.
/// ExpectedRoot optionally fixes the expected root folder.
/// </summary>
public sealed record InstallerOpenRequest(
    string Path,
    long ExpectedSize,
    string ExpectedSha256,
    string ExpectedPublisher,
    bool UserConfirmed,
    bool AuthorizedMedia,
    string? ExpectedRoot = null);

/// <summary>Explicit result vocabulary.</summary>
public sealed record InstallerOpenResult(
    InstallerOpenStatus Status,
    string ReasonCode,
    string ChineseMessage,
    string? VerifiedSha256 = null,
    string? VerifiedPublisher = null)
{
    /// <summary>
    /// True only for the Opened status; every other status, including failures, means nothing was
    /// opened.
    /// </summary>
    public bool Opened => Status == InstallerOpenStatus.Opened;
}
