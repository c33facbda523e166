/*
 * Runs the startup self-check once and packs every outcome into a StartupReport. The steps run in
 * a fixed order: resolve and create the local directories, load the catalog and the source
 * directory against frozen hashes, probe media identity, decide the restricted-action gate, scan
 * open transactions read-only, and check the not-run usage status. Each stage adds a readable line
 * to steps and logs through one in-memory sink that travels with the report. Only catalog
 * readiness decides the branch: when it fails, Run returns early without the flow walk-through or
 * release evaluation, while a failed source directory only warns.
 */
using PelteRex.App.Distribution;
using PelteRex.Core.Agents;
using PelteRex.Core.Catalog;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Status;
using PelteRex.Platform.Windows;
using PelteRex.Core.Release;

namespace PelteRex.App.Startup;

/// <summary>启动自检：建立本机目录，按冻结哈希装载目录与来源目录，判定受限动作，只读扫描待恢复事务；目录可用时再走查流程并评估发布就绪。</summary>
public static class PelteRexBootstrapper
{
    public static StartupReport Run(string? homeOverride = null)
    {
        // Taken before any work so the report covers the whole run; each return stamps its end
        // time with a fresh Now.
        DateTimeOffset started = DateTimeOffset.Now;
        List<string> steps = new();
        // Log entries are held only in this sink, which is passed into the report so callers can
        // read them after Run returns.
        InMemoryLogSink sink = new();
        ChineseLog log = new([sink]);

        steps.Add("开始启动自检。");
        log.Info("PelteRex 启动自检开始。", new Dictionary<string, string> { ["阶段"] = "启动" });

        PelteRexPaths paths = PelteRexPaths.Resolve(homeOverride);
        steps.Add($"本机目录根：{paths.Root}");
        log.Info("已确定本机目录根。", new Dictionary<string, string> { ["根目录"] = paths.Root });

        WindowsCloudSyncDetector detector = new();
        // An unsafe layout (SecretsAllowed false) only produces the warning below; startup
        // continues either way.
        LocalDirectoryLayout layout = LocalDirectoryLayoutBuilder.EnsureCreated(paths, detector);
        steps.Add(layout.VerdictText);
        log.Info("已建立本机目录结构。", new Dictionary<string, string>
        {
            ["目录数"] = layout.Directories.Count.ToString(),
            ["同步根数"] = layout.SyncRoots.Count.ToString(),
            ["结论"] = layout.VerdictText
        });

        if (!layout.SecretsAllowed)
        {
            log.Warn("含秘密目录落在已知同步根内：在改到本机非同步私有目录前，不写任何神秘材料。");
        }

        // 目录先行：按冻结哈希装载模型目录与来源目录
        CatalogStartupResult startup = CatalogStartup.Load(CatalogData.ResolveCatalogPath(), CatalogContract.ExpectedSha256);
        CatalogLoadResult load = startup.Load;

        string sourcePath = SourceDirectoryData.ResolveSourcePath();
        // A failed source load is logged and recorded in steps but never stops startup or the
        // later flow walk-through.
        SourceDirectoryLoadResult source = AgentSourceDirectory.Load(sourcePath, AgentSourceDirectory.ExpectedSha256);
        if (source.Ok)
        {
            // Document is non-null once Ok is true; entries with no candidate list count as zero,
            // so entries with 2, null and 5 candidates give 7.
            int candidateCount = source.Document!.Entries.Sum(entry => entry.SourceCandidates?.Count ?? 0);
            steps.Add($"来源目录已装载：22 个 Agent、{candidateCount} 个入口，自动下载保持关闭。");
            log.Info("来源目录已按冻结哈希装载。", new Dictionary<string, string>
            {
                ["修订"] = source.Document.Revision,
                ["条目数"] = source.Document.Entries.Count.ToString(),
                ["入口数"] = candidateCount.ToString(),
                ["哈希"] = AgentSourceDirectory.ExpectedSha256
            });
        }
        else
        {
            steps.Add($"来源目录不可用：{string.Join("；", source.Problems)}");
            log.Warn("来源目录不可用：来源页保持只读。",
                new Dictionary<string, string> { ["路径"] = sourcePath, ["原因"] = string.Join("；", source.Problems) });
        }
        if (startup.Ready)
        {
            steps.Add(load.Summary);
            log.Info("目录已按冻结修订装载。", new Dictionary<string, string>
            {
                ["修订"] = startup.Catalog!.CatalogRevision,
                ["条目数"] = startup.Catalog.Entries.Count.ToString(),
                ["哈希"] = load.ComputedSha256!
            });
        }
        else
        {
            steps.Add($"{startup.ChineseTitle}：{startup.ChineseDetail}");
            log.Error("目录不可用：整机保持只读。", new Dictionary<string, string>
            {
                ["状态"] = startup.StateText,
                ["原因"] = string.Join("；", startup.Problems)
            });
        }

        // Blocks synchronously on the async probe with no cancellation token, so startup waits
        // until the probe finishes.
        MediaIdentityResult media = WindowsDistributionDeployment.CreateMediaProbe()
            .ProbeAsync(CancellationToken.None).GetAwaiter().GetResult();

        // 受限动作按媒体身份判定
        RestrictedActionDecision gate = RestrictedActionGate.DecideForNewActions(media);
        steps.Add($"受限动作判定：{gate.ReasonCode}");
        // Logged at warning level whether the gate allows or forbids.
        log.Warn(gate.ChineseMessage, new Dictionary<string, string> { ["判定"] = gate.ReasonCode });

        // 三项使用结果默认保持「尚未运行」：启动自检不造出任何下载或模型结果
        UsageStatusReport usage = UsageStatusRules.NotRun();

        // 持久事务恢复：只读扫描，把中断的任务列成「恢复」下拉的清单项；启动时不改写任何文件
        IReadOnlyList<PelteRex.Core.Transactions.OpenTransactionStatus> openTransactions =
            PelteRex.App.Flow.StartupRecoveryFactory.Create(paths).Scan();
        steps.Add($"持久事务只读扫描：待恢复 {openTransactions.Count} 项。");

        // Validate runs on the default not-run report before it is stored in either returned
        // report.
        UsageStatusRules.Validate(usage);
        steps.Add("三层使用结果保持未运行：CONFIG_WRITTEN / AGENT_LOADED / REQUEST_SUCCEEDED。");

        if (!startup.Ready)
        {
            steps.Add("目录不可用：保持只读，未执行流程走查、未创建冻结记录、未评估发布就绪。");
            log.Warn("目录不可用：跳过流程走查、冻结记录与发布就绪评估。");
            // Early read-only return: the journey is marked not run with the catalog detail, and
            // release is refused with that detail as its single blocker; the trailing true and
            // combined title text differ from the false and empty string on the success path.
            return new StartupReport(
                started, DateTimeOffset.Now, paths.Root, paths, layout, load, source, media, gate, usage, sink, steps,
                FlowJourneyResult.NotRun(startup.ChineseDetail),
                new ReleaseDecision(false, new[] { $"目录不可用：{startup.ChineseDetail}" }, "目录不可用：保持只读，发布就绪未评估。"),
                true, startup.ChineseTitle + "：" + startup.ChineseDetail)
            { OpenTransactions = openTransactions };
        }

        // 流程走查：只读取目录与媒体身份，不联网、不写入
        FlowJourneyResult journey = FlowJourney.Run(
            load, media, openTransactions,
            paths.DownloadsDirectory);
        steps.Add(journey.Describe());

        // 冻结记录来自目录装载后的运行事实
        var freezeRecords = FreezeRecordFactory.FromCatalog(startup.Catalog!);
        // Release readiness is judged from the default staged plan, the catalog's freeze records
        // and the not-run usage report built above.
        ReleaseDecision releaseDecision = ReleaseReadiness.Evaluate(
            StagedValidationPlan.CreateDefault(), freezeRecords, usage);
        steps.Add($"发布就绪：{(releaseDecision.Allowed ? "允许" : "不允许")}（阻塞项 {releaseDecision.Blockers.Count} 项）。");
        log.Info("已评估发布就绪状态。", new Dictionary<string, string>
        {
            ["允许发布"] = releaseDecision.Allowed ? "是" : "否",
            ["阻塞项"] = releaseDecision.Blockers.Count.ToString()
        });

        log.Info("已走查中文新手流程（只读、无网络、无写入）。", new Dictionary<string, string>
        {
            ["步骤数"] = journey.Steps.Count.ToString(),
            ["Alpha 入口"] = journey.AlphaEntryCount.ToString(),
            ["下载计划"] = journey.DownloadPlanReason,
            ["恢复模式"] = journey.RecoveryMode
        });

        log.Info("启动自检完成。", new Dictionary<string, string>
        {
            ["目录可用"] = load.Ok ? "是" : "否",
            ["受限动作"] = gate.Allowed ? "允许" : "禁止"
        });
        return new StartupReport(
            started, DateTimeOffset.Now, paths.Root, paths, layout, load, source, media, gate, usage, sink, steps, journey, releaseDecision,
            false, string.Empty)
        { OpenTransactions = openTransactions };
    }
}
