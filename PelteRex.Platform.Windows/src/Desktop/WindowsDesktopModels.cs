using System.Collections.Generic;
using System.Runtime.Versioning;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>
/// Identifies expected and actual fields used for installed application matching.
/// </summary>
public sealed record InstalledApplicationQuery(
    string? ProductName,
    string? Publisher,
    string? ExecutableRelativePath,
    string? DownloadedVersion = null);

/// <summary>
/// Describes a safe Chinese installed-application decision.
/// </summary>
public sealed record InstalledApplicationResult(
    InstalledApplicationStatus Status,
    string? ExecutablePath,
    string? InstalledVersion,
    string? DownloadedVersion,
    string ReasonCode,
    string ChineseMessage,
    IReadOnlyList<WindowsUninstallEntry> Matches);

/// <summary>
/// Decides whether installer trust matches the exact expected publisher.
/// </summary>
public sealed record InstallerTrustResult(
    InstallerTrustStatus Status,
    string? ActualPublisher,
    string ChineseMessage)
{
    /// <summary>
    /// Indicates whether the installer subject is exactly trusted.
    /// </summary>
    public bool IsTrusted => Status == InstallerTrustStatus.Trusted;
}
