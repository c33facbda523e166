/*
 * Describes a Windows release that is not deployed: there is no catalog endpoint and the set of
 * trust anchors is empty. Readiness reports all three states as "NOT_DEPLOYED" and lists the
 * requirements still open, so ProductionReady is false. CreateMediaProbe builds the production
 * media probe, pointed at the executable in the application base directory.
 */
using PelteRex.Core.Distribution;
using PelteRex.Core.Media;
using System.IO;
using PelteRex.Platform.Windows.Media;

namespace PelteRex.App.Distribution;

/// <summary>Windows 发布 readiness；未部署时没有目录端点与信任锚，各项状态为 NOT_DEPLOYED。</summary>
public static class WindowsDistributionDeployment
{
    /// <summary>
    /// Null means there is no catalog endpoint to contact.
    /// </summary>
    public static Uri? CatalogEndpoint => null;

    public static IReadOnlyCollection<DistributionTrustAnchor> TrustAnchors => Array.Empty<DistributionTrustAnchor>();
    /// <summary>
    /// Each read builds a new record. All three states differ from "VERIFIED", so ProductionReady
    /// on this value is false.
    /// </summary>
    public static WindowsDeploymentReadiness Readiness => new(
        "NOT_DEPLOYED",
        "NOT_DEPLOYED",
        "NOT_DEPLOYED",
        ["Maintainer-approved HTTPS endpoint and pinned signing keys/origins", "Signed minimum Windows version and single-file installation contract", "Redistribution approvals, expiry/replay policy and real delivery evidence"],
        ["Merchant media trust anchors and issued authorization document", "Verified physical original/copy/unplug identity checks"],
        ["Version-specific native adapter registry and independently approved target paths", "Backup/recovery and secret preservation checks", "Real configuration loading and target operation after media removal"]);

    public static IAuthorizationMediaProbe CreateMediaProbe() =>
        PelteRex.Platform.Windows.Media.WindowsAuthorizationMediaProbe.CreateProductionDefault(Path.Combine(AppContext.BaseDirectory, "PelteRex.exe"), default, "PelteRex.Windows");
}

public sealed record WindowsDeploymentReadiness(
    string DistributionState,
    string MediaAuthorizationState,
    string NativeAdaptersState,
    string[] DistributionRequirements,
    string[] MediaRequirements,
    string[] AdapterRequirements)
{
    /// <summary>
    /// The comparison is an exact, case-sensitive string match, so a value such as "verified" does
    /// not count as ready.
    /// </summary>
    public bool ProductionReady =>
        DistributionState is "VERIFIED" && MediaAuthorizationState is "VERIFIED" && NativeAdaptersState is "VERIFIED";
}
