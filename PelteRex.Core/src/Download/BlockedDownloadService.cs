/*
 * Stands in for downloading. DownloadAsync checks the plan, reports a zero-progress blocked status
 * and returns a NotImplementedBlocked result. That result carries BlockedReason and notes naming
 * the plan's catalog revision and entry.
 */
namespace PelteRex.Core.Download;

/// <summary>
/// 占位下载实现：从不发起任何网络请求，也绝不落实体。
/// 真实下载实现与其授权门禁尚未建立；在那之前这是唯一允许注册进 App 的下载实现。
/// </summary>
public sealed class BlockedDownloadService : IDownloadService
{
    /// <inheritdoc />
    public Task<DownloadResult> DownloadAsync(
        DownloadPlan plan, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // A null plan throws before any progress is reported.
        ArgumentNullException.ThrowIfNull(plan);
        progress?.Report(new DownloadProgress(0, null, "已阻止：未获授权下载。"));
        return Task.FromResult(new DownloadResult(
            DownloadOutcomeKind.NotImplementedBlocked, null, null,
            BlockedReason,
            new[]
            {
                $"目录修订 {plan.CatalogRevision}",
                $"条目 {plan.EntryId}（{plan.OriginalName}）",
                "未发起网络请求",
            }));
    }

    /// <summary>面向中文界面的阻止原因。</summary>
    public const string BlockedReason = "本阶段未获授权：不联网、不下载真实 Agent；下载动作只保留接口与目录绑定。";
}
