/*
 * Decides whether a release may go out by collecting blocker messages and passing only when none
 * remain. Blockers come from the plan's own validation, from applicable stages that have not
 * passed, from a lack of freeze records that allow real writes, and from a lack of a successful
 * model request backed by real authorized evidence. The checks are independent, so every failing
 * rule adds its own message.
 */
namespace PelteRex.Core.Release;

using PelteRex.Core.Agents;
using PelteRex.Core.Status;

public static class ReleaseReadiness
{
    public static ReleaseDecision Evaluate(
        StagedValidationPlan plan,
        AgentFreezeRegistry freezeRegistry,
        UsageStatusReport usageStatus)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(freezeRegistry);
        ArgumentNullException.ThrowIfNull(usageStatus);

        var blockers = new List<string>();
        blockers.AddRange(plan.Validate());

        // 1. 分阶段验证必须全部通过（进度不等于全部通过）
        var notPassed = plan.Stages.Where(record => plan.IsApplicable(record.Stage) && record.Outcome != StageOutcome.Passed).ToList();
        if (notPassed.Count > 0)
        {
            blockers.Add($"分阶段验证未完成 {notPassed.Count}/{plan.Stages.Count} 项：{string.Join("、", notPassed.Select(record => DescribeShort(record.Stage)))}");
        }

        // 2. 伪造性防护：冻结清单中至少需要一条真实可写入记录
        var writable = freezeRegistry.Records.Count(record => record.AllowsRealWrite
            && (plan.Path?.Binding is not { } binding
                || (record.ProductId == binding.ProductId
                    && record.CatalogEntryId == binding.Variant
                    && record.ExactVersion == binding.Version
                    && record.WindowsArchitecture == binding.Architecture)));
        // Zero writable records blocks release only when the native config write stage applies.
        if (plan.IsApplicable(ValidationStage.NativeConfigWrite) && writable == 0)
        {
            blockers.Add("没有任何真实 Agent 冻结记录达到「可真实写入」：不得宣传自动配置能力。");
        }

        // 3. 使用层状态要求真实请求成功
        var usage = usageStatus.Find(UsageLayer.RequestSucceeded);
        // A missing entry and an entry that is not achieved both block; the evidence kind is
        // checked only after success is confirmed.
        if (usage?.Achieved != true)
        {
            blockers.Add("没有真实模型请求成功的授权证据：不得宣称可用。");
        }
        else if (usage.Evidence != EvidenceKind.RealAuthorized)
        {
            blockers.Add("模型请求证据不是真实授权证据（夹具不能代替真实请求）。");
        }

        var passed = blockers.Count == 0;
        return new ReleaseDecision(
            passed,
            blockers,
            passed
                ? "全部分阶段验证通过，且存在可写入记录与真实请求证据。"
                : "未达到发布条件：仍有未完成的验证阶段性证据。");
    }

    private static string DescribeShort(ValidationStage stage) => StagedValidationPlan.Describe(stage).Title;
}
