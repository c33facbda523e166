namespace PelteRex.Core.Distribution;

/// <summary>
/// 桌面端发布描述：不可变的发布事实记录，包括产物标识、平台与架构、文件名、大小、哈希、
/// 下载地址、再分发审批与发布者信息。
/// </summary>
public sealed record DesktopRelease(
    string ProductId,
    string Name,
    string Version,
    string Platform,
    string Architecture,
    string FileName,
    long SizeBytes,
    string Sha256,
    string[] DownloadUrls,
    bool FullDesktopPackage,
    bool RedistributionApproved,
    string ApprovalReference,
    string UpstreamEvidenceUrl,
    string Publisher,
    string[] InstalledDisplayNames,
    string? ExpectedSignerSubject = null)
{
    /// <summary>要求的最低 Windows 版本。</summary>
    public string? MinimumWindowsVersion { get; init; }

    /// <summary>安装器入口类型。</summary>
    public string? InstallationContract { get; init; }

    /// <summary>本机操作系统版本是否满足最低要求。</summary>
    public bool IsCompatibleWithWindows(Version localVersion)
    {
        // 取不到最低版本就按不兼容处理：不把「未知版本」错读成「达标」。
        return System.Version.TryParse(MinimumWindowsVersion, out var minimumVersion) &&
               localVersion >= minimumVersion;
    }
}
