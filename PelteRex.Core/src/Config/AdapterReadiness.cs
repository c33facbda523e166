/*
 * Decides how far a catalog entry's adapter may go, from no fixture work to real writes, by
 * walking a fixed ladder of checks. The checks cover the entry's documentation status, its freeze
 * record and two caller-supplied condition sets. RealWriteConditions turns three caller-verified
 * flags into a list of missing items. Evaluate stops at the first failing rung and returns an
 * AdapterReadiness whose two permission flags and missing-condition list explain where it stopped.
 * EvaluateAll runs the ladder for every catalog entry with the registry's record but passes no
 * condition sets, so its results never go beyond FIXTURE_NOT_READY.
 */
using PelteRex.Core.Agents;
using PelteRex.Core.Catalog;

namespace PelteRex.Core.Config;

/// <summary>运行时证据条件：真实写入所需（缺一不可）。由调用方逐项核实并传入。</summary>
public sealed record RealWriteConditions(
    bool AdapterFixtureCompleted,
    bool RealRunEvidencePresent,
    bool RestartRequirementKnown)
{
    public IReadOnlyList<string> MissingConditions()
    {
        // The order of the checks fixes the order of the returned messages; an empty list means
        // all three flags are true.
        var missing = new List<string>();
        if (!AdapterFixtureCompleted) missing.Add("适配夹具与离线验证未完成");
        if (!RealRunEvidencePresent) missing.Add("缺少真实运行证据（Agent 加载与真实请求）");
        if (!RestartRequirementKnown) missing.Add("重启要求未核实");
        return missing;
    }

    /// <summary>
    /// Rebuilds the list on every read; for example, flags true, false, true give one missing item,
    /// so this is false.
    /// </summary>
    public bool AllSatisfied => MissingConditions().Count == 0;
}

public sealed record AdapterReadiness(
    string EntryId,
    string OriginalName,
    AdapterReadinessState State,
    bool FixtureAllowed,
    bool RealWriteAllowed,
    IReadOnlyList<string> MissingConditions,
    string ChineseSummary)
{
    /// <summary>
    /// Maps each state to its upper-case code; the discard arm catches RealWriteReady and any other
    /// value, which all print as REAL_WRITE_READY.
    /// </summary>
    public string StateText => State switch
    {
        AdapterReadinessState.NotDocumented => "NOT_DOCUMENTED",
        AdapterReadinessState.NotVerified => "NOT_VERIFIED",
        AdapterReadinessState.ResearchSnapshot => "RESEARCH_SNAPSHOT",
        AdapterReadinessState.FixtureNotReady => "FIXTURE_NOT_READY",
        AdapterReadinessState.RealWriteNotReady => "REAL_WRITE_NOT_READY",
        AdapterReadinessState.FixtureReady => "FIXTURE_READY",
        _ => "REAL_WRITE_READY",
    };
}

/// <summary>读模型适配器准备度评估器（纯函数，无副作用）。</summary>
public static class AdapterReadinessEvaluator
{
    public static AdapterReadiness Evaluate(
        AgentCatalogEntry entry,
        AgentFreezeRecord? record,
        AdapterFixtureConditions? fixtureConditions,
        RealWriteConditions? realWriteConditions)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Only a DOCUMENTED or LIMITED configuration status lets the entry continue; any other
        // value, null included, stops here with both permissions false.
        if (entry.ThirdPartyConfiguration.Status is not ("DOCUMENTED" or "LIMITED"))
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.NotDocumented,
                false, false, ["官方文档未记录该条目的第三方配置入口：不得建立适配夹具。"],
                $"{entry.OriginalName}：官方第三方配置说明状态为 {entry.ThirdPartyConfiguration.Status}，保持 NOT_DOCUMENTED。");

        if (record is null)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.NotVerified,
                false, false, ["没有该条目的冻结记录：关键条件未核验。"],
                $"{entry.OriginalName}：有官方文档记录但没有冻结记录，保持 NOT_VERIFIED。");

        // The comparison is ordinal and case-sensitive, so a record filed under an id that differs
        // even in letter case is rejected as a mismatch.
        if (!string.Equals(record.CatalogEntryId, entry.Id, StringComparison.Ordinal))
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.NotVerified,
                false, false, [$"冻结记录条目不匹配：记录属于 {record.CatalogEntryId}，目标是 {entry.Id}。"],
                $"{entry.OriginalName}：冻结记录与目标条目不匹配，保持 NOT_VERIFIED。");

        var validation = AgentFreezeValidator.Validate(record);
        if (!validation.Ok)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.NotVerified,
                false, false, validation.Problems,
                $"{entry.OriginalName}：冻结记录自校验失败，保持 NOT_VERIFIED：{validation.Summary}");

        // This runs after self-validation, so a snapshot record must still pass validation to be
        // reported as RESEARCH_SNAPSHOT rather than NOT_VERIFIED.
        if (record.Status == FreezeStatus.ResearchSnapshot)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.ResearchSnapshot,
                false, false, ["仅研究快照证据：具体版本、路径、字段、格式、许可等关键条件未核验。"],
                $"{entry.OriginalName}：仅研究快照记录（{record.CatalogRevision}），保持 RESEARCH_SNAPSHOT。");

        if (record.Status == FreezeStatus.Blocked)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.NotVerified,
                false, false, ["冻结记录状态为 Blocked：已确认不具备条件（详见冻结记录），不得建立适配夹具。"],
                $"{entry.OriginalName}：已确认不具备条件，保持 NOT_VERIFIED（Blocked）。");

        // From here on the record is valid and is neither a snapshot nor blocked; without fixture
        // conditions the entry still gets no permission at all.
        if (fixtureConditions is null)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.FixtureNotReady,
                false, false, ["缺少完整的适配夹具条件评估：按合同保持 FIXTURE_NOT_READY。"],
                $"{entry.OriginalName}：冻结记录已超过研究快照，但没有完整夹具条件证据，保持 FIXTURE_NOT_READY。");

        var fixtureMissing = fixtureConditions.MissingConditions();
        if (fixtureMissing.Count > 0)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.FixtureNotReady,
                false, false, fixtureMissing,
                $"{entry.OriginalName}：夹具条件缺失 {fixtureMissing.Count} 项，保持 FIXTURE_NOT_READY。");

        // Fixture work becomes allowed once the fixture conditions pass; leaving out real-write
        // conditions gives FixtureReady with real writes still refused.
        if (realWriteConditions is null)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.FixtureReady,
                true, false, [],
                $"{entry.OriginalName}：夹具条件全部满足，可以进入夹具开发；真实写入未评估，不得据此写入。");

        // Record status is checked only after real-write conditions are supplied, so a record
        // below VerifiedForWrite reports only this reason, even if flags are also missing.
        if (record.Status != FreezeStatus.VerifiedForWrite)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.RealWriteNotReady,
                true, false, ["冻结记录状态未达到 VerifiedForWrite：不得真实写入。"],
                $"{entry.OriginalName}：冻结记录状态为 {record.Status}，真实写入保持 REAL_WRITE_NOT_READY。");

        var realMissing = realWriteConditions.MissingConditions();
        if (realMissing.Count > 0)
            return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.RealWriteNotReady,
                true, false, realMissing,
                $"{entry.OriginalName}：夹具条件满足，但真实写入条件缺失 {realMissing.Count} 项，保持 REAL_WRITE_NOT_READY。");

        // Reached only when every earlier rung passes: a documented entry, a matching valid record
        // at VerifiedForWrite, and no missing fixture or real-write condition.
        return new AdapterReadiness(entry.Id, entry.OriginalName, AdapterReadinessState.RealWriteReady,
            true, true, [],
            $"{entry.OriginalName}：夹具与真实运行证据齐备（本条为合成判定，当前目录不存在此类记录）。");
    }

    public static IReadOnlyList<AdapterReadiness> EvaluateAll(AgentCatalogDocument catalog, AgentFreezeRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(registry);
        var list = new List<AdapterReadiness>();
        // A null from Find is reported by Evaluate as NOT_VERIFIED; results keep the catalog's
        // entry order.
        list.AddRange(from entry in catalog.Entries select Evaluate(entry, registry.Find(entry.Id), null, null));
        return list;
    }
}
