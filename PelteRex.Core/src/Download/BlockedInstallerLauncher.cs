namespace PelteRex.Core.Download;

/// <summary>安装器启动结果（发生在通过启动前安全检查之后）。</summary>
/// <param name="Kind">结果种类。</param>
/// <param name="ChineseMessage">面向中文界面的结果消息。</param>
public sealed record LaunchOutcome(LaunchOutcomeKind Kind, string ChineseMessage);

/// <summary>
/// 占位安装器启动器：启动前安全检查的完整逻辑尚未建立，
/// 当前只保留接口与"永不启动"的占位实现。
/// </summary>
public sealed class BlockedInstallerLauncher : IInstallerLauncher
{
    /// <inheritdoc />
    public Task<LaunchOutcome> OpenVerifiedAsync(VerifiedFileIdentity identity, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // The result is already complete, so the cancellation token is never consulted.
        return Task.FromResult(new LaunchOutcome(LaunchOutcomeKind.NotImplementedBlocked, BlockedReason));
    }

    /// <summary>面向中文界面的阻止原因。</summary>
    public const string BlockedReason = "本阶段未获授权：不启动真实安装器；打开动作只保留安全检查接口。";
}
