namespace PelteRex.Core.Paths;

/// <summary>
/// 下载位置来源：按本机卷给出默认建议，并核查用户明确选择的文件夹。两者都不创建目录。
/// </summary>
public interface IDownloadLocationProvider
{
    /// <summary>按预计安装包大小建议默认下载目录；没有合格磁盘时要求用户明确选择。</summary>
    DownloadLocationDecision Plan(long estimatedPackageBytes);

    /// <summary>核查用户明确选择的下载文件夹。</summary>
    ExplicitDownloadFolderDecision ValidateExplicitFolder(string? candidate);
}
