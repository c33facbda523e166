/*
 * Builds the fixed capability matrix from recorded evidence. The service facts mark the model list
 * and protocol requests as evidenced and billing as unobserved, and every catalog entry becomes an
 * agent row with all capability flags false. The result passes the service and ladder checks in
 * AlphaCapabilityRules.Validate, and AlphaCapabilitySummary turns it into interface text.
 */
using PelteRex.Core.Catalog;

namespace PelteRex.Core.Alpha;

/// <summary>
/// 登记的本地矩阵来源：<c>verification/ALPHA_LIVE_PROBE_20261004.json</c>
/// 与 <c>verification/alpha-preflight-ds-handoff-20261004/</c> 下的两份 LIVE 证据。
/// </summary>
public static class AlphaCapabilityMatrixFactory
{
    /// <summary>全部证据记录对应的观测日期。</summary>
    public const string EvidenceObservedAt = "2026-10-04";

    /// <summary>协议级证据共用的仓库路径。</summary>
    public static readonly IReadOnlyList<string> EvidenceReferences = new[]
    {
        "verification/ALPHA_LIVE_PROBE_20261004.json",
        "verification/alpha-preflight-ds-handoff-20261004/ALPHA_LIVE_REQUEST_PROBE.json",
        "verification/alpha-preflight-ds-handoff-20261004/REQUEST_COMMAND_EXECUTION.json",
    };

    /// <summary>
    /// Status reason for the service facts; Validate rejects a blank one, so this text must stay
    /// non-empty.
    /// </summary>
    private const string ServiceReason = "协议级脱敏证据："
        + "/v1/models 返回 HTTP 200 并列出 87 条模型；"
        + "/v1/chat/completions（deepseek-v4-flash）与 /v1/messages（claude-sonnet-5）返回 HTTP 200 且回文 OK。"
        + "OpenAI Responses、Gemini 原生、图片/视频与计费核对均未运行；max_tokens=1 只是请求参数，不是费用上限。"
        + "本矩阵不代表任何一个 Agent 已兼容 Alpha。";

    /// <summary>
    /// One shared reason for every agent row; it also keeps each row's statusReason check in
    /// Validate satisfied.
    /// </summary>
    private const string AgentReason = "未运行：没有该 Agent 的原生配置适配器、没有配置写入与读回、没有 Agent 加载与真实请求证据；中国大陆无 VPN 端到端未实测。";

    /// <summary>
    /// 由已读取的本地目录构建矩阵。协议级只有模型列表与协议请求两项有证据，标为 true，计费未观测；
    /// 逐 Agent 的状态从“未运行”起步——目录里并没有“N 个 Agent 兼容 Alpha”的记录。
    /// 目录为 null 时得到不含 Agent 条目的矩阵。
    /// </summary>
    public static AlphaCapabilityMatrix FromExistingEvidence(AgentCatalogDocument catalog)
    {
        // Both true flags share one evidence string, the three paths joined by a full-width
        // semicolon; billing stays false, so RequireEvidence skips it.
        var service = new AlphaServiceFacts(
            ModelListed: true,
            ProtocolLiveVerified: true,
            BillingObserved: false,
            EvidenceReference: string.Join("；", EvidenceReferences),
            ObservedAt: EvidenceObservedAt,
            StatusReason: ServiceReason);

        // A null catalog or null Entries yields an empty agent list. Setting one flag here without
        // the flags below it, such as ConfigWritten alone, makes Validate report a broken ladder.
        List<AgentAlphaCapability> agents = (catalog?.Entries ?? new List<AgentCatalogEntry>())
            .Select(entry => new AgentAlphaCapability(
                EntryId: entry.Id,
                OriginalName: entry.OriginalName,
                NativeConfigAdapterImplemented: false,
                ConfigWritten: false,
                ConfigReadBack: false,
                AgentLoaded: false,
                RequestSucceeded: false,
                MainlandNoVpnVerified: false,
                EvidenceReference: string.Empty,
                ObservedAt: "（未观测）",
                StatusReason: AgentReason))
            .ToList();

        return new AlphaCapabilityMatrix(service, agents);
    }
}
