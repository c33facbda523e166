/*
 * Checks a capability matrix against its evidence rules and collects one readable message per
 * violation instead of stopping at the first. A true service flag needs both an evidence reference
 * and an observation time. Each agent row needs a status reason and must climb the capability
 * ladder one step at a time. A row also needs evidence fields once anything is achieved.
 * EnsureValid wraps Validate for callers that want an exception instead of a list.
 */
using PelteRex.Core.Catalog;

namespace PelteRex.Core.Alpha;

/// <summary>能力语义规则的唯一代码依据。</summary>
public static class AlphaCapabilityRules
{
    /// <summary>
    /// 校验矩阵是否违反能力推导规则，返回每一条违规说明。
    /// 规则只认“有证据”，任何时间、结论或默认配置都不能被当成能力证据。
    /// </summary>
    public static IReadOnlyList<string> Validate(AlphaCapabilityMatrix matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        var problems = new List<string>();
        AlphaServiceFacts service = matrix.Service;

        // The three service flags share one reference and one time, so a blank reference on a
        // matrix with two true flags yields two messages, one per flag.
        RequireEvidence(service.ModelListed, service.EvidenceReference, service.ObservedAt, "modelListed", problems);
        RequireEvidence(service.ProtocolLiveVerified, service.EvidenceReference, service.ObservedAt, "protocolLiveVerified", problems);
        RequireEvidence(service.BillingObserved, service.EvidenceReference, service.ObservedAt, "billingObserved", problems);
        Require(service.StatusReason, "协议级 statusReason", problems);

        foreach (AgentAlphaCapability capability in matrix.Agents)
        {
            string label = $"{capability.EntryId}（{capability.OriginalName}）";
            Require(capability.StatusReason, $"{label} 的 statusReason", problems);

            // 每一级都要求前一级已经达成。
            if (capability.ConfigWritten && !capability.NativeConfigAdapterImplemented)
            {
                problems.Add($"{label}：不能在没有原生适配器实现的情况下声称 CONFIG_WRITTEN。");
            }

            if (capability.ConfigReadBack && !capability.ConfigWritten)
            {
                problems.Add($"{label}：不能在没有 CONFIG_WRITTEN 的情况下声称读回验证通过。");
            }

            // Loading depends on ConfigWritten, not on ConfigReadBack, so a row may be loaded
            // without a read-back.
            if (capability.AgentLoaded && !capability.ConfigWritten)
            {
                problems.Add($"{label}：不能在没有 CONFIG_WRITTEN 的情况下声称 AGENT_LOADED。");
            }

            if (capability.RequestSucceeded && !capability.AgentLoaded)
            {
                problems.Add($"{label}：不能在没有 AGENT_LOADED 的情况下声称 REQUEST_SUCCEEDED。");
            }

            // Only adjacent steps are compared. A row with just MainlandNoVpnVerified true gets a
            // single ladder message here, because the lower false flags have no precondition to
            // break.
            if (capability.MainlandNoVpnVerified && !capability.RequestSucceeded)
            {
                problems.Add($"{label}：不能在没有 REQUEST_SUCCEEDED 的情况下声称 MAINLAND_NO_VPN_VERIFIED。");
            }

            // These evidence checks run apart from the ladder, so one row can collect both ladder
            // and evidence messages.
            if (capability.AnyAchieved && string.IsNullOrWhiteSpace(capability.EvidenceReference))
            {
                problems.Add($"{label}：存在被标记为已达成的能力，但没有证据引用。");
            }

            if (capability.AnyAchieved && string.IsNullOrWhiteSpace(capability.ObservedAt))
            {
                problems.Add($"{label}：存在被标记为已达成的能力，但没有观测时间。");
            }
        }

        // An empty list means the matrix passed every check; the messages keep the order in which
        // they were found.
        return problems;
    }

    /// <summary>有规则违规时抛出 <see cref="InvalidOperationException"/>，把全部违规说明合并在一条信息里。</summary>
    public static void EnsureValid(AlphaCapabilityMatrix matrix)
    {
        IReadOnlyList<string> problems = Validate(matrix);
        if (problems.Count > 0)
        {
            // All messages go into one exception text, joined with a full-width semicolon, in the
            // order Validate produced them.
            throw new InvalidOperationException(string.Join("；", problems));
        }
    }

    /// <summary>
    /// A false flag needs no evidence, so a blank reference and time are accepted until the flag
    /// turns true.
    /// </summary>
    private static void RequireEvidence(bool flag, string? reference, string? observedAt, string field, List<string> problems)
    {
        if (!flag)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(reference))
        {
            problems.Add($"{field}=true 但没有证据引用。");
        }

        if (string.IsNullOrWhiteSpace(observedAt))
        {
            problems.Add($"{field}=true 但没有观测时间。");
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing.
    /// </summary>
    private static void Require(string? value, string fieldName, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            problems.Add($"{fieldName} 不能为空。");
        }
    }

    /// <summary>
    /// 必须写死的反推断表述：任何从 true 推向更高层布尔值的尝试都必须失败。
    /// </summary>
    public static readonly IReadOnlyList<string> NonInferenceNotes = new[]
    {
        "modelListed=true 不能推导出 protocolLiveVerified=true：模型列表有记录不等于任何一次协议请求成功。",
        "protocolLiveVerified=true 不能推导出 nativeConfigAdapterImplemented=true：协议成功不等于某个 Agent 已有原生适配器。",
        "nativeConfigAdapterImplemented=true 不能推导出 configWritten=true：实现了适配器不等于已经写入过真实配置。",
        "configWritten=true 不能推导出 agentLoaded=true：写入并读回不等于目标 Agent 已经加载该配置。",
        "agentLoaded=true 不能推导出 requestSucceeded=true：Agent 已加载不等于真实模型请求成功。",
        "requestSucceeded=true 不能推导出 mainlandNoVpnVerified=true：一次请求成功不等于中国大陆无 VPN 端到端可用。",
    };
}
