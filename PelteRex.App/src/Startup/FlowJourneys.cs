/*
 * Defines the step and result records for a novice flow run, plus a one-line summary of a result.
 * It also builds a placeholder result for runs that never happened.
 */
using PelteRex.Core.Branding;

namespace PelteRex.App.Startup;

public sealed record FlowJourneyStep(string Step, string Heading, int BlockedReasonCount, bool CanPreview, bool CanApply);
public sealed record FlowJourneyResult(IReadOnlyList<FlowJourneyStep> Steps, int AlphaEntryCount, bool AlphaHasAffiliate, string DownloadPlanReason, string OfficialEntryHost, string FirstOpenDecision, string SecondOpenDecision, string RecoveryMode, string RecoverySummary, int ForbiddenCapabilityCount, string UsageSummary, int FreezeSnapshotCount, int FreezeAdapterReadyCount, int FreezeWriteReadyCount)
{
    public string Describe()
    {
        // Joins the step labels with arrows in their stored order; an empty step list yields an
        // empty label section.
        var labels = string.Join(" → ", Steps.Select(step => step.Step));
        return $"流程步骤：{labels}；Alpha 入口 {AlphaEntryCount} 个；下载计划原因 {DownloadPlanReason}；" +
               $"打开判定 {FirstOpenDecision}/{SecondOpenDecision}；恢复模式 {RecoveryMode}；三层状态：{UsageSummary}；" +
               $"冻结记录：研究快照 {FreezeSnapshotCount} 条，可建夹具 {FreezeAdapterReadyCount} 条，可真实写入 {FreezeWriteReadyCount} 条。";
    }
    public static FlowJourneyResult NotRun(string reason)
    {
        // Throws on a null reason; it becomes RecoverySummary, the only caller-supplied field.
        ArgumentNullException.ThrowIfNull(reason);
        // Steps, host and freeze counts are empty or zero and the decisions are NOT_RUN. The Alpha
        // entry count, affiliate flag and forbidden capability count are still read from their
        // real sources.
        return new FlowJourneyResult(
            Array.Empty<FlowJourneyStep>(),
            PelteRex.Core.Flow.NoviceFlow.Alpha.Count,
            AlphaEntries.HasRequiredAffiliateParameter(AlphaEntries.RegisterUrl),
            "NOT_RUN",
            "",
            "NOT_RUN",
            "NOT_RUN",
            "NOT_RUN",
            reason,
            PelteRex.Core.Flow.NoviceFlow.ForbiddenCapabilities.Count,
            "未运行：CONFIG_WRITTEN / AGENT_LOADED / REQUEST_SUCCEEDED",
            0,
            0,
            0);
    }
}
