/*
 * Runs a step-by-step guided flow. Start opens agent selection, and SelectAgent records a catalog
 * entry along with any reasons new actions are blocked. ConfigureService records whether the
 * chosen service needs a secret. ShowPreview screens the preview for secrets before it lets apply
 * go ahead, and CompleteApply, Fail and ExplainRecovery end the flow. Each step replaces the
 * FlowState held in State and carries the selection, flags and usage status forward from the
 * previous state. Download planning, opening the official entry and configuring all read the
 * current selection, so they refuse to act until SelectAgent has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteRex.Core.Branding;
using PelteRex.Core.Catalog;
using PelteRex.Core.Config;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Download;
using PelteRex.Core.Media;
using PelteRex.Core.Status;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Flow;

/// <summary>新手主路径状态机。没有目标软件 Shell，核心行为在这里可测。</summary>
public sealed class NoviceFlow
{
    private readonly AgentCatalogDocument _catalog;
    private readonly CatalogBinding _binding;
    private readonly IExternalNavigator _navigator;
    private readonly ChineseLog _log;
    /// <summary>
    /// Set only by ConfigureService and kept until the next call to it; ShowPreview reads it to
    /// decide whether a secret-scan context is required.
    /// </summary>
    private bool _serviceRequiresSecret;
    /// <summary>
    /// Reasons from the most recent successful SelectAgent; empty until then. ShowPreview rebuilds
    /// its blocked list from this rather than from State.
    /// </summary>
    private IReadOnlyList<string> _selectionBlockedReasons = Array.Empty<string>();

    public NoviceFlow(
        AgentCatalogDocument catalog,
        CatalogBinding binding,
        IExternalNavigator? navigator = null,
        MediaIdentityResult? mediaIdentity = null,
        IReadOnlyList<OpenTransactionStatus>? openTransactions = null,
        ChineseLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(binding);
        _catalog = catalog;
        _binding = binding;
        // Without a navigator, BlockedExternalNavigator.Instance is used, so OpenOfficialEntry
        // always has an object to ask for a decision.
        _navigator = navigator ?? BlockedExternalNavigator.Instance;
        _log = log ?? ChineseLog.CreateNull();
        // A missing identity becomes an Ambiguous result rather than null, so the gate checks in
        // SelectAgent and ShowPreview always have a value to judge.
        MediaIdentity = mediaIdentity ?? new MediaIdentityResult(
            MediaIdentityOutcome.Ambiguous,
            "NOT_PROBED",
            "尚未探测授权介质：本阶段保持身份不明，不开始新的下载或配置写入。",
            "2026-10-02");
        OpenTransactions = openTransactions ?? Array.Empty<OpenTransactionStatus>();
        // Initial state: Welcome step, no selection, all four boolean flags false, no failure
        // explanation and a not-run usage status.
        State = new FlowState(
            FlowStep.Welcome,
            "PelteRex 是 Agent 下载与配置助手",
            "PelteRex 只做两件事：帮你找到并下载需要的 Agent，把你选择的连接资料写进这个 Agent 自己的配置文件。"
            + "配置写完后，Agent 由它自己直接连接你选择的服务，PelteRex 不在请求链路里。",
            new[] { "插入随产品交付的原授权 U 盘。", "点「下一步」开始选择 Agent。" },
            Array.Empty<string>(),
            null,
            null,
            false,
            false,
            false,
            false,
            null,
            UsageStatusRules.NotRun());
    }

    /// <summary>
    /// Replaced by every step method; CreateDownloadPlan and OpenOfficialEntry only read it.
    /// </summary>
    public FlowState State { get; private set; }

    public MediaIdentityResult MediaIdentity { get; }

    public IReadOnlyList<OpenTransactionStatus> OpenTransactions { get; }

    public static IReadOnlyList<AlphaEntry> Alpha => AlphaEntries.Visible;

    public static IReadOnlyList<string> ForbiddenCapabilities => PelteRex.Core.Flow.ForbiddenCapabilities.All;

    public AgentCatalogDocument Catalog => _catalog;

    public FlowState Start()
    {
        // Clears any selection and flags but keeps the existing usage status; the body reports the
        // live catalog entry count.
        State = new FlowState(
            FlowStep.ChooseAgent,
            "第 1 步：选择你要用的 Agent",
            "目录里有 " + _catalog.Entries.Count + " 个项目，都是截图里的原名。目录是研究快照："
            + "没有实测过的项目不会显示成「已支持自动配置」。",
            new[] { "在左边列表里点一个 Agent。", "看清卡片上的状态说明，再决定下载还是打开官方入口。" },
            Array.Empty<string>(),
            null,
            null,
            false,
            false,
            false,
            false,
            null,
            State.Usage);
        return State;
    }

    public FlowState SelectAgent(string entryId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        // Ids must match exactly (ordinal, case-sensitive).
        var entry = _catalog.Entries.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, entryId, StringComparison.Ordinal));
        if (entry is null)
        {
            // Fail copies the selection from the current State, so an unknown id leaves any
            // earlier selection in place.
            return Fail(FailureReason.Unknown, "目录里没有条目 " + entryId + "。");
        }

        // Assumes the presentation rows contain one for every catalog entry; First throws if none
        // matches.
        var row = CatalogPresentation.Rows(_catalog).First(candidate => candidate.EntryId == entry.Id);
        // The three checks are independent and each adds its own reason. For example, a
        // non-downloadable entry on a machine with one open transaction yields two reasons.
        var blocked = new List<string>();
        if (!row.DownloadAllowed)
        {
            blocked.Add("该条目的 Windows 发行物未冻结：本阶段不能下载（可以走官方入口）。");
        }

        var gate = RestrictedActionGate.DecideForNewActions(MediaIdentity);
        if (!gate.Allowed)
        {
            blocked.Add(gate.ChineseMessage);
        }

        if (OpenTransactions.Count > 0)
        {
            blocked.Add("本机存在未完成的配置写入事务：先按恢复说明处理，再开始新的写入。");
        }

        // Saved so a later preview starts from these reasons and not from whatever a previous
        // preview added.
        _selectionBlockedReasons = blocked;
        State = new FlowState(
            FlowStep.PrepareAgent,
            "第 2 步：" + entry.OriginalName,
            $"产品身份：{entry.ProductIdentity}\n官方入口：{entry.OfficialAccess}\n"
            + $"Windows 发行形式：{CatalogPresentation.DistributionText(row.WindowsForm)}；版本 {row.Version}；架构 {row.Architecture}\n"
            + $"许可状态：{row.LicenseStatus}\n{row.HonestNote}",
            new[]
            {
                "需要安装时点「打开官方入口」，由你确认后在系统浏览器里打开。",
                "本阶段不自动打开、也不自动安装任何东西。",
            },
            blocked,
            entry.Id,
            entry.OriginalName,
            row.DownloadAllowed && gate.Allowed,
            true,
            false,
            false,
            null,
            State.Usage);
        return State;
    }

    public DownloadPlanResult? CreateDownloadPlan(string downloadDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadDirectory);
        // Relies on State's selection, which Fail and ExplainRecovery preserve, so planning still
        // works after those steps.
        if (State.SelectedEntryId is null)
        {
            return DownloadPlanResult.Fail("DENY_NO_SELECTION", "请先选择一个 Agent，再开始下载。");
        }

        var entry = _catalog.Entries.First(candidate => candidate.Id == State.SelectedEntryId);
        // Missing artifact fields become empty strings; the factory receives them as given and
        // decides whether the request is acceptable.
        var request = new DownloadPlanRequest(
            entry.Id,
            entry.WindowsArtifact.Version ?? string.Empty,
            entry.WindowsArtifact.Architecture ?? string.Empty,
            entry.WindowsArtifact.DownloadUrl ?? string.Empty,
            string.Empty);
        var result = DownloadPlanFactory.Create(
            _catalog,
            _binding,
            request,
            downloadDirectory,
            new TrustBasis(TrustBasisKind.Unverified, "未建立：本阶段没有真实发行物与签名依据", "2026-10-02"));
        // A refused plan is logged with its reason code but still returned, so callers always see
        // the outcome.
        if (!result.Ok)
        {
            _log.Warn("下载计划被拒绝。", new Dictionary<string, string> { ["原因"] = result.ReasonCode });
        }

        return result;
    }

    public (string Url, NavigatorDecision Decision) OpenOfficialEntry(bool userClickedExplicitly)
    {
        if (State.SelectedEntryId is null)
        {
            return ("", new NavigatorDecision(false, "DENY_NO_SELECTION", "请先选择一个 Agent。"));
        }

        // Takes the first HTTPS source only; other sources never reach the navigator.
        var url = CatalogPresentation.Sources(_catalog, State.SelectedEntryId)
            .FirstOrDefault(source => source.IsHttps)?.Url ?? "";
        if (url.Length == 0)
        {
            return ("", new NavigatorDecision(
                false,
                "DENY_NO_OFFICIAL_ENTRY",
                "该条目没有可用的 https 官方入口：只显示目录里的官方说明。"));
        }

        // The click flag is passed through unchanged; the navigator's decision and the URL are
        // returned together.
        var decision = _navigator.Open(url, userClickedExplicitly);
        return (url, decision);
    }

    public FlowState ConfigureService(string presetKey, bool requiresKeyForThisService, bool alphaSelected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(presetKey);
        if (State.SelectedEntryId is null)
        {
            return Fail(FailureReason.Unknown, "请先选择一个 Agent。");
        }

        // Stored before the state is built so ShowPreview's secret check reflects this service
        // choice.
        _serviceRequiresSecret = requiresKeyForThisService;
        var body = requiresKeyForThisService
            ? "你选择的服务是「" + presetKey + "」。该原生配置需要填写 Key：只有你主动输入或明确授权导入的 Key 才会进入配置流程。"
              + "PelteRex 不会读取浏览器、聊天或其他项目里的凭据。"
            : "你选择的服务是「" + presetKey + "」，这个组合不需要填写 Key，可以跳过填写。";
        if (alphaSelected)
        {
            body += "\nAlpha 不是强制入口：需要注册或充值时用下面的两个入口，由你自己在浏览器里完成。";
        }

        // Keeps the blocked reasons and selection from the previous state; apply stays false until
        // a preview passes.
        State = new FlowState(
            FlowStep.ConfigureService,
            "第 3 步：选择适用服务",
            body,
            requiresKeyForThisService
                ? new[] { "在输入框里粘贴你自己的 Key（只用于写入你选择的这个 Agent）。", "点「生成预览」查看会发生什么。" }
                : new[] { "直接点「生成预览」。", "确认差异后点「应用」。" },
            State.BlockedReasons,
            State.SelectedEntryId,
            State.SelectedAgentName,
            State.CanPrepareAgent,
            true,
            true,
            false,
            null,
            State.Usage);
        return State;
    }

    public FlowState ShowPreview(ConfigPreview preview, IReadOnlyList<string>? knownSecrets = null)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // A secret context is required if the service needs a key, the preview discloses
        // plaintext, or any change is marked secret. The context is missing when knownSecrets is
        // null, empty or contains a blank entry. For example, a list with one real value and one
        // whitespace-only value is still rejected.
        if ((_serviceRequiresSecret || preview.RequiresPlaintextDisclosure
             || preview.Changes.Any(change => change.IsSecret))
            && (knownSecrets is null || knownSecrets.Count == 0 || knownSecrets.Any(string.IsNullOrWhiteSpace)))
        {
            // The with-copy keeps the selection and other flags and turns off only apply.
            State = State with
            {
                Step = FlowStep.Preview,
                Heading = "预览已阻断",
                Body = "缺少本次配置的秘密扫描上下文，未展示或应用预览。",
                NextSteps = new[] { "绑定本次用户输入的秘密后重新生成预览。" },
                BlockedReasons = new[] { "秘密扫描上下文缺失。" },
                CanApply = false,
            };
            return State;
        }

        // Runs even when no context was required, then with an empty list, so every preview is
        // scanned before it is shown.
        if (PreviewSecretGuard.Scan(preview, knownSecrets ?? Array.Empty<string>()).Count > 0)
        {
            State = State with
            {
                Step = FlowStep.Preview,
                Heading = "预览已阻断",
                Body = "预览包含未脱敏秘密，已停止展示与应用。",
                NextSteps = new[] { "修复适配器的脱敏预览后重新生成。" },
                BlockedReasons = new[] { "预览秘密检查未通过。" },
                CanApply = false,
            };
            return State;
        }

        var body = preview.Blocked
            ? "不能生成可用的预览：" + preview.BlockReason
            : preview.ChineseSummary + "\n\n" + string.Join(
                "\n",
                preview.Changes.Select(change => $"· {change.FieldPath}：{change.BeforeMasked} → {change.AfterMasked}"));

        var nextSteps = new List<string>();
        if (preview.Blocked)
        {
            nextSteps.Add("先修复配置格式或选择受支持版本，再重新预览。");
        }
        else
        {
            nextSteps.Add("确认上面的字段和目标文件就是你想要的。");
            nextSteps.Add("点「应用」后才会写入；写入前会自动备份、检查外部改动并读回校验。");
        }

        // Disclosure text is appended only when the preview both requires it and supplies it.
        if (preview.RequiresPlaintextDisclosure && preview.PlaintextDisclosureText is not null)
        {
            body += "\n\n" + preview.PlaintextDisclosureText;
        }

        // This is a copy of the reasons from SelectAgent, so a reason from an earlier blocked
        // preview does not carry over and the selection's list is not modified.
        var blocked = new List<string>(_selectionBlockedReasons);
        if (preview.Blocked)
        {
            blocked.Add("预览被阻断：不能在损坏或未验证的配置上写入。");
        }

        State = new FlowState(
            FlowStep.Preview,
            "第 4 步：查看将要做出的改动",
            body,
            nextSteps,
            blocked,
            State.SelectedEntryId,
            State.SelectedAgentName,
            State.CanPrepareAgent,
            true,
            true,
            !preview.Blocked && OpenTransactions.Count == 0 && RestrictedActionGate.DecideForNewActions(MediaIdentity).Allowed,
            null,
            State.Usage);
        return State;
    }

    public FlowState CompleteApply(ConfigApplyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only the ConfigWriteVerified layer changes; all other layers are copied. A transaction
        // id becomes evidence only when the config was written.
        var usage = State.Usage with
        {
            Layers = State.Usage.Layers.Select(layer =>
            {
                if (layer.Layer != UsageLayer.ConfigWriteVerified)
                {
                    return layer;
                }

                return layer with
                {
                    Achieved = result.IsConfigWritten,
                    Evidence = result.IsConfigWritten ? EvidenceKind.FixtureTarget : EvidenceKind.None,
                    EvidenceReference = result.IsConfigWritten ? result.TransactionId : null,
                    ChineseText = result.IsConfigWritten
                        ? "已写入并读回校验，提交记录已持久化（本阶段为夹具目标）。"
                        : "未确认写入完成；请查看事务与恢复状态。",
                };
            }).ToList(),
        };
        // Checked before State is assigned, so the rebuilt usage is validated before it becomes
        // part of the state.
        UsageStatusRules.Validate(usage);

        // Kinds without an arm here, such as AdapterUncertain, fall back to the generic title.
        var title = result.Kind switch
        {
            ApplyOutcomeKind.ConfigWritten => "配置已写入（CONFIG_WRITTEN）",
            ApplyOutcomeKind.ConfigRestored => "配置已恢复（CONFIG_RESTORED）",
            ApplyOutcomeKind.PartialConflict => "存在外部改动，未覆盖（PARTIAL_CONFLICT）",
            ApplyOutcomeKind.RecoveryRequired => "需要恢复（RECOVERY_REQUIRED）",
            ApplyOutcomeKind.ConflictDetected => "检测到外部改动，已停止",
            ApplyOutcomeKind.BlockedByMediaIdentity => "无法确认原授权 U 盘",
            ApplyOutcomeKind.BlockedBySafetyCheck => "安全检查未通过，已停止",
            _ => "操作没有完成",
        };
        var body = result.ChineseMessage + "\n\n"
            + "注意：「配置已写入」只表示文件已写入并读回校验通过，不代表目标 Agent 已经加载配置，也不代表已经成功发出模型请求。";
        var nextSteps = new List<string>();
        if (result.Kind == ApplyOutcomeKind.ConfigWritten)
        {
            nextSteps.Add("打开目标 Agent，让它重新读取配置。");
            nextSteps.Add("在目标 Agent 里自己做一次请求，确认是否可用（PelteRex 不代发请求）。");
        }
        else
        {
            nextSteps.Add("按上面的说明处理后重试。");
            nextSteps.Add("需要时导出脱敏诊断交给售后。");
        }

        // Only ConfigWritten reaches Complete. ConfigRestored, for instance, lands on Failure with
        // an explanation built from MapReason's Unknown.
        var step = result.Kind == ApplyOutcomeKind.ConfigWritten ? FlowStep.Complete : FlowStep.Failure;
        State = new FlowState(
            step,
            title,
            body,
            nextSteps,
            State.BlockedReasons,
            State.SelectedEntryId,
            State.SelectedAgentName,
            State.CanPrepareAgent,
            State.CanConfigureService,
            true,
            false,
            result.Kind == ApplyOutcomeKind.ConfigWritten
                ? null
                : FailureExplanation.For(MapReason(result.Kind), result.ChineseMessage),
            usage);
        return State;
    }

    /// <summary>
    /// Public so callers can report failures; it keeps the selection and the download and configure
    /// flags but turns off the last two.
    /// </summary>
    public FlowState Fail(FailureReason reason, string detail)
    {
        var explanation = FailureExplanation.For(reason, detail);
        State = new FlowState(
            FlowStep.Failure,
            explanation.Title,
            explanation.Body,
            explanation.NextSteps,
            State.BlockedReasons,
            State.SelectedEntryId,
            State.SelectedAgentName,
            State.CanPrepareAgent,
            State.CanConfigureService,
            false,
            false,
            explanation,
            State.Usage);
        return State;
    }

    public FlowState ExplainRecovery(RecoveryDecision decision, IReadOnlyList<string>? summaries = null)
    {
        // The guidance lines become the body; service configuration and apply are switched off
        // until the flow moves on.
        var lines = RecoveryGuidance.Lines(decision, summaries);
        State = new FlowState(
            FlowStep.Recovery,
            "恢复说明",
            string.Join("\n", lines),
            new[] { "确认原授权 U 盘后按提示恢复。", "在弄清后果前不要删除恢复材料。" },
            State.BlockedReasons,
            State.SelectedEntryId,
            State.SelectedAgentName,
            State.CanPrepareAgent,
            false,
            false,
            false,
            null,
            State.Usage);
        return State;
    }

    /// <summary>
    /// Both conflict kinds share one reason. AdapterUncertain maps to Version, while ConfigWritten,
    /// ConfigRestored and any other kind fall to Unknown.
    /// </summary>
    private static FailureReason MapReason(ApplyOutcomeKind kind) =>
        kind switch
        {
            ApplyOutcomeKind.ConflictDetected => FailureReason.ConfigConflict,
            ApplyOutcomeKind.PartialConflict => FailureReason.ConfigConflict,
            ApplyOutcomeKind.BlockedByMediaIdentity => FailureReason.MediaIdentity,
            ApplyOutcomeKind.BlockedBySafetyCheck => FailureReason.Permission,
            ApplyOutcomeKind.RecoveryRequired => FailureReason.Recovery,
            ApplyOutcomeKind.AdapterUncertain => FailureReason.Version,
            _ => FailureReason.Unknown,
        };
}
