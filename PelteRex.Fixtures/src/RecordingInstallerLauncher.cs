/*
 * Counts launch requests and returns a preset outcome without running anything. By default the
 * outcome is Unauthorized.
 */
using PelteRex.Core.Download;

namespace PelteRex.Fixtures;

/// <summary>夹具：记录式安装器启动器，按设定返回结果，一律不启动真实安装器。</summary>
public sealed class RecordingInstallerLauncher : IInstallerLauncher
{
    public LaunchOutcomeKind Kind { get; set; } = LaunchOutcomeKind.Unauthorized;

    public string ChineseMessage { get; set; } = "本阶段未获授权：不启动真实安装器。";

    public int CallCount { get; private set; }

    public Task<LaunchOutcome> OpenVerifiedAsync(VerifiedFileIdentity identity, CancellationToken cancellationToken)
    {
        // Every call is counted, whatever Kind is set to.
        CallCount++;
        return Task.FromResult(new LaunchOutcome(Kind, ChineseMessage));
    }
}
