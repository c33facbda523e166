/*
 * Returns a preset integrity verdict and counts each call. This lets tests choose the verdict
 * without checking any file.
 */
using PelteRex.Core.Download;

namespace PelteRex.Fixtures;

/// <summary>
/// 夹具：脚本化的文件内容证据验证器（测试与无密钥门禁的夹具）。
/// 默认返回"尚缺"（证据缺失）；测试可通过 <see cref="Kind"/> 与 <see cref="ChineseMessage"/>
/// 指定任意判定，并通过 <see cref="CallCount"/> 记录调用次数。
/// </summary>
public sealed class ScriptedIntegrityVerifier : IFileIntegrityVerifier
{
    public IntegrityVerdictKind Kind { get; set; } = IntegrityVerdictKind.EvidenceMissing;

    public string ChineseMessage { get; set; } = "夹具：官方签名与发布清单已核对。";

    public int CallCount { get; private set; }

    public Task<IntegrityVerdict> VerifyAsync(string path, DownloadPlan plan, CancellationToken cancellationToken)
    {
        CallCount++;
        // The path and the plan are ignored. The third verdict field is always null, and the
        // publisher is always the same fixture string.
        return Task.FromResult(new IntegrityVerdict(Kind, ChineseMessage, null, "夹具发布者"));
    }
}
