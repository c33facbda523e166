namespace PelteRex.Core.Download;

/// <summary>
/// 占位完整性校验：从不返回"通过"，也绝不假称哈希/来源可信。
/// 真实下载下来的可执行文件由冻结发行清单与平台签名校验来判定。
/// </summary>
public sealed class BlockedIntegrityVerifier : IFileIntegrityVerifier
{
    /// <inheritdoc />
    public Task<IntegrityVerdict> VerifyAsync(string path, DownloadPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The kind is always NotImplementedBlocked with no hash or source detail, and the path is
        // never read.
        return Task.FromResult(new IntegrityVerdict(
            IntegrityVerdictKind.NotImplementedBlocked,
            "本阶段不做真实签名/发行清单校验：未获授权下载真实 Agent，也没有可核对的冻结发行物。",
            null,
            null));
    }
}
