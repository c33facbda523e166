/*
 * Bundles the services the Windows update channel uses and builds the production set. The catalog
 * endpoint and trust anchors come from WindowsDistributionDeployment, alongside a media probe, an
 * HTTP client, a registry reader, an installer opener and a confirmation dialog. Callers can swap
 * any piece through the positional members or init properties.
 */
using System.Net;
using System.Net.Http;
using System.Windows;
using PelteRex.Core.Distribution;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Platform.Windows.Desktop;

namespace PelteRex.App.Distribution;

/// <summary>
/// Composition root for the protected PelteRex deployment channel. The product constants live in
/// WindowsDistributionDeployment.
/// </summary>
internal sealed record WindowsUpdateServices(
    Uri CatalogEndpoint,
    IReadOnlyCollection<DistributionTrustAnchor> TrustAnchors,
    IAuthorizationMediaProbe MediaProbe,
    HttpClient Http,
    Func<WindowsUninstallSnapshot> ReadInstalledApplications,
    WindowsInstallerOpenService Installer,
    Func<bool> ConfirmOpenInstaller)
{
    internal IDownloadLocationProvider DownloadLocations { get; init; }
    internal Func<Version> WindowsVersion { get; init; } = () => Environment.OSVersion.Version;

    internal static WindowsUpdateServices Production()
    {
        Uri catalog = WindowsDistributionDeployment.CatalogEndpoint;
        IReadOnlyCollection<DistributionTrustAnchor> trust = WindowsDistributionDeployment.TrustAnchors;
        IAuthorizationMediaProbe probe = WindowsDistributionDeployment.CreateMediaProbe();
        // With redirects and decompression off, each response is read as sent by the addressed
        // server. The infinite timeout means HttpClient itself never cuts a request short.
        var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        }) { Timeout = Timeout.InfiniteTimeSpan };
        return new(
            catalog,
            trust,
            probe,
            http,
            () => new WindowsUninstallRegistryReader().ReadInstalledApplications(),
            new WindowsInstallerOpenService(null, null),
            () => MessageBox.Show(
                "将打开该软件原厂安装程序。下载完成不等于安装完成，PelteRex 不会自动修改你的配置。是否打开？",
                "确认打开安装程序",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            DownloadLocations = new WindowsDownloadLocationProvider(DownloadLocationPolicy.DefaultMinimumAvailableBytes)
        };
    }
}
