/*
 * Turns a capability matrix into the five status lines the interface shows, in the fixed order
 * protocol, adapter, network, request, billing. It then joins them and refuses the text if any
 * forbidden overclaiming phrase appears.
 */
namespace PelteRex.Core.Alpha;

/// <summary>
/// 界面摘要的分段生成。界面只能直接复用这里的结果，
/// 不应该自己重新拼接状态措辞，否则就是“界面另起一套状态定义来源”。
/// </summary>
public static class AlphaCapabilitySummary
{
    /// <summary>
    /// 按固定顺序生成的五段状态。协议、适配与计费三段读取矩阵，其余两段为固定文案；
    /// 适配段的 N 取目录条目数，不是上游模型数 87。
    /// </summary>
    public static IReadOnlyList<string> ComposeUiLines(AlphaCapabilityMatrix matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        AlphaServiceFacts service = matrix.Service;

        string protocolLine = service.ProtocolLiveVerified
            ? "Alpha 协议已验证：/v1/models 查询与 OpenAI Chat Completions、Anthropic Messages 两条对话协议已有脱敏 LIVE 证据（2026-10-04）；OpenAI Responses 与 Gemini 原生未运行。"
            : "Alpha 协议未验证：尚无本阶段的协议级证据。";

        int achieved = matrix.AchievedAgentCount;
        // Zero entries selects the catalog-unavailable wording. Otherwise both counts are stated;
        // for example, 12 entries with 0 achieved prints 12 and 0.
        string adapterLine = matrix.AgentCount > 0
            ? $"具体 Agent 适配状态未验证：{matrix.AgentCount} 个条目中 {achieved} 个有已达成证据，其余均无原生配置适配器与写入记录。"
            : "具体 Agent 适配状态未验证：目录不可用，无法核对任何条目。";

        // The network and request lines ignore the matrix and read the same for every input.
        const string networkLine = "中国大陆无 VPN 状态未验证：未做境内无代理网络端到端实测。";
        const string requestLine = "真实 Agent 请求未验证：没有任何目标 Agent 的真实模型请求证据；PelteRex 不进入模型请求链路。";
        string billingLine = service.BillingObserved
            ? "计费已观测：以观测记录为准。"
            : "计费未核对：只记录到 token 统计，未核对账单；max_tokens 不是费用上限。";

        return new[] { protocolLine, adapterLine, networkLine, requestLine, billingLine };
    }

    /// <summary>
    /// 界面直接使用的五段摘要正文（换行连接）。生成后即过禁用词扫描：
    /// 正文一旦出现 <see cref="ForbiddenPhrases"/> 中的过度承诺措辞就立即抛出异常。
    /// </summary>
    public static string ComposeUiText(AlphaCapabilityMatrix matrix)
    {
        string text = string.Join("\n", ComposeUiLines(matrix));
        foreach (string forbidden in ForbiddenPhrases)
        {
            // This is an ordinal substring match, so a forbidden phrase anywhere, even inside a
            // negated sentence, throws. The first match in list order is the one reported.
            if (text.Contains(forbidden, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"界面摘要出现过度承诺措辞：{forbidden}");
            }
        }

        return text;
    }

    /// <summary>全部五段摘要里绝不能出现的表述（统一拒绝全部兼容/全部可用）。</summary>
    public static readonly IReadOnlyList<string> ForbiddenPhrases = new[]
    {
        "全部可用",
        "全部兼容",
        "一键支持",
        "一键配置所有",
        "所有 Agent 都能用",
    };
}
