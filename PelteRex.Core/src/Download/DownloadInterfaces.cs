namespace PelteRex.Core.Download;

/// <summary>下载服务边界：按冻结计划下载一个发行物。</summary>
public interface IDownloadService
{
    Task<DownloadResult> DownloadAsync(
        DownloadPlan plan, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>传输边界：只把字节写进临时文件，并报告最终来源地址。</summary>
public interface IDownloadTransport
{
    Task<TransferResult> TransferAsync(
        DownloadPlan plan, string temporaryPath, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>来源信任校验边界：判定已下载文件是否来自计划声明的可信来源。</summary>
public interface IFileIntegrityVerifier
{
    Task<IntegrityVerdict> VerifyAsync(string path, DownloadPlan plan, CancellationToken cancellationToken);
}

/// <summary>文件身份绑定边界：把已核对的哈希与落盘的具体文件对象绑定。</summary>
public interface IFileIdentityProvider
{
    VerifiedFileIdentity Capture(string path, string sha256, TrustBasis trust);
}

/// <summary>安装器启动边界：只打开已绑定身份的文件。</summary>
public interface IInstallerLauncher
{
    Task<LaunchOutcome> OpenVerifiedAsync(VerifiedFileIdentity identity, CancellationToken cancellationToken);
}

/// <summary>已冻结的官方发布清单来源；没有该修订的清单时返回 null。</summary>
public interface IReleaseManifestSource
{
    string? TryGetSignedManifest(string catalogRevision);
}
