/*
 * Builds the main window from a startup report and gates every action on one flag, which is set
 * only when the report is not in design mode and the catalog is ready. The constructor fills the
 * catalog list, the beginner flow, the source-link lists, the Alpha entry texts, the log view and
 * the footer, and shows pending startup transactions for recovery. Catalog selections and
 * configuration requests from the update view drive the flow, whose state RenderFlow writes into
 * the step panel. Source links open or copy only after TryResolveSource rechecks the selected row
 * against the loaded directory; the offline mock panel is created lazily and refused when
 * read-only.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using PelteRex.App.Alpha;
using PelteRex.App.Distribution;
using PelteRex.App.Flow;
using PelteRex.App.Startup;
using PelteRex.App.Updates;
using PelteRex.Core.Config;
using PelteRex.Core.Catalog;
using PelteRex.Core.Alpha;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Download;
using PelteRex.Core.Flow;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;

namespace PelteRex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The constructor binds this command to select the status tab, so invoking it anywhere in the
    /// window jumps there.
    /// </summary>
    public static RoutedUICommand OpenSettingsCommand { get; } = new("设置与诊断", nameof(OpenSettingsCommand), typeof(MainWindow));

    private readonly StartupReport _report;
    private readonly AlphaBrowserLauncher _alphaBrowser;
    private readonly WindowsUpdateController _updateController;
    private readonly PelteRexPaths _paths;
    private readonly IReadOnlyList<SourceAgentRow> _sourceAgents;
    /// <summary>
    /// Keyed by instance identity, not by field values, so only the very row objects built in
    /// BuildSourceAgents resolve back to their directory entry and link; an equal-looking copy
    /// finds nothing.
    /// </summary>
    private readonly Dictionary<SourceRow, (AgentSourceEntry Entry, AgentSourceLink Link)> _sourceBindings = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// When set, open and copy clicks are only recorded through it; no browser is started and the
    /// clipboard is untouched.
    /// </summary>
    private readonly SourceLinksRecorder? _sourceRecorder;
    /// <summary>
    /// Starts as "NOT_CLICKED" and is overwritten by SetSourceAction with the outcome code of the
    /// latest source click attempt.
    /// </summary>
    internal string LastSourceActionCode { get; private set; } = "NOT_CLICKED";
    /// <summary>
    /// True only when the report is not in design mode and the catalog is ready; every mutating
    /// path checks it.
    /// </summary>
    private readonly bool _actionsEnabled;
    /// <summary>
    /// Null whenever actions are disabled or no catalog is loaded; RenderFlow treats a null state
    /// as the read-only case.
    /// </summary>
    private readonly NoviceFlow? _flow;
    /// <summary>
    /// Created on first use by TryGetMockPanel, never in the constructor.
    /// </summary>
    private MockLoopPanel? _mockPanel;

    /// <summary>
    /// Returns false without creating anything in read-only mode; otherwise creates the panel once
    /// and hands back the same instance on every later call. The out value is only meaningful when
    /// the result is true.
    /// </summary>
    private bool TryGetMockPanel(out MockLoopPanel panel)
    {
        panel = _mockPanel!;
        if (!_actionsEnabled)
        {
            return false;
        }

        _mockPanel ??= new MockLoopPanel(_paths);
        panel = _mockPanel;
        return true;
    }
    /// <summary>
    /// Assigned only when the report lists open transactions at startup; while set, the restore
    /// button handles those transactions before any mock restore.
    /// </summary>
    private StartupRecoverySession? _startupRecovery;

    /// <summary>
    /// Public entry point: no source recorder, so open and copy act on the real browser and
    /// clipboard.
    /// </summary>
    public MainWindow(StartupReport report)
        : this(report, null)
    {
    }

    /// <summary>
    /// Supplies a default Alpha browser launcher.
    /// </summary>
    internal MainWindow(StartupReport report, SourceLinksRecorder? sourceRecorder)
        : this(report, sourceRecorder, new AlphaBrowserLauncher())
    {
    }

    internal MainWindow(StartupReport report, SourceLinksRecorder? sourceRecorder, AlphaBrowserLauncher alphaBrowser)
    {
        ArgumentNullException.ThrowIfNull(report);
        _report = report;
        _alphaBrowser = alphaBrowser;
        _paths = report.Paths;
        _sourceRecorder = sourceRecorder;
        // Runs before InitializeComponent and also fills _sourceBindings as a side effect.
        _sourceAgents = BuildSourceAgents(report);
        _actionsEnabled = !report.DesignMode && report.CatalogReady;
        InitializeComponent();
        // The quota view receives the same gate as the rest of the window.
        AlphaQuotaView.SetAccessAllowed(_actionsEnabled);
        CommandBindings.Add(new CommandBinding(OpenSettingsCommand, (_, _) => StatusTab.IsSelected = true));
        // An item cannot sit in the collection twice, so the Alpha tab is removed first and then
        // reinserted directly after the flow tab.
        MainTabs.Items.Remove(AlphaTab);
        MainTabs.Items.Insert(MainTabs.Items.IndexOf(FlowTab) + 1, AlphaTab);
        _updateController = new WindowsUpdateController(WindowsUpdateView, report);
        // The update controller lives as long as the window and is disposed when it closes.
        Closed += (_, _) => _updateController.Dispose();
        // The flow needs both the gate and a loaded catalog; otherwise it stays null and the step
        // panel shows the read-only text.
        _flow = _actionsEnabled && report.Catalog.Catalog is not null
            ? new NoviceFlow(
                report.Catalog.Catalog,
                CatalogBinding.FromLoad(report.Catalog, report.Catalog.Ok),
                BlockedExternalNavigator.Instance,
                report.MediaIdentity,
                report.OpenTransactions)
            : null;

        BannerText.Text = "当前是 Windows 开发候选版：真实 Agent 下载、配置与授权 U 盘仍待验收。Alpha 账号余额查询未接通，请在官网查看；此页面不收集 Key。";
        // 约束：限制原因必须显式可见，不只能通过 UIAutomation 访问。
        RestrictedText.Text = $"受限动作：{report.RestrictedAction.ReasonCode} —— {report.RestrictedAction.ChineseMessage}";

        // Design mode replaces both texts set just above, so the failure reason shows instead of
        // the candidate-build notice.
        if (report.DesignMode)
        {
            BannerText.Text = "当前为只读模式：" + report.FailureReason;
            RestrictedText.Text = "目录不可用时：不下载真实 Agent、不写入任何配置、不访问 Alpha；请修复目录文件后重新打开 PelteRex。";
        }

        // Read-only lockdown runs before any list is filled, so the mock controls are already
        // disabled and hidden.
        if (!_actionsEnabled)
        {
            LockDownForReadOnly();
        }

        CatalogList.ItemsSource = BuildRows(report);
        CatalogList.SelectionChanged += OnCatalogSelectionChanged;
        // Requests are ignored in read-only mode, without a flow, without an id, or when no
        // catalog row has that id.
        WindowsUpdateView.ConfigurationRequested += (_, args) =>
        {
            if (!_actionsEnabled || _flow is null || args.SelectedId is null)
            {
                return;
            }

            var row = CatalogList.Items.OfType<CatalogRow>().FirstOrDefault(x => x.EntryId == args.SelectedId);
            if (row is null)
            {
                return;
            }

            // Re-selecting the already selected row raises no SelectionChanged, so the flow is
            // advanced here directly; selecting a different row lets OnCatalogSelectionChanged do
            // the same work.
            if (ReferenceEquals(CatalogList.SelectedItem, row))
            {
                RenderFlow(_flow.SelectAgent(row.EntryId));
                FlowTab.IsSelected = true;
            }
            else
            {
                CatalogList.SelectedItem = row;
            }
        };

        SourceAgentPicker.ItemsSource = _sourceAgents;
        // With no agents the picker is disabled and index -1 leaves it empty.
        SourceAgentPicker.IsEnabled = _sourceAgents.Count > 0;
        SourceAgentPicker.SelectedIndex = _sourceAgents.Count > 0 ? 0 : -1;
        SourceSummaryText.Text = BuildSourceSummary(report);
        // Brings the source buttons and texts in line with the initial selection.
        RefreshSourceSelection();

        PathsText.Text = $"本机目录根：{report.RootPath}\n" +
                         $"目录结构结论：{report.Layout.VerdictText}\n" +
                         string.Join("\n", report.Layout.Directories.Select(directory => $"  · {directory.Name}（{directory.PathClass}）：{directory.Path}"));
        // The catalog file path is shown only when the catalog is ready; otherwise the load
        // problems are joined with "；".
        CatalogStatusText.Text = report.CatalogReady
            ? report.Catalog.Summary + "\n目录文件：" + CatalogData.ResolveCatalogPath()
            : "目录未通过冻结校验，已禁用下载与自动写入：" + string.Join("；", report.Catalog.Problems);

        RegisterUrlText.Text = "点击后使用默认浏览器打开";
        RegisterUrlText.ToolTip = "https://alpha.example/register?aff=REFERRAL_CODE";
        TopUpUrlText.Text = "账号余额以 Alpha 官网为准";
        TopUpUrlText.ToolTip = "https://alpha.example/console/topup";
        AlphaCapabilityText.Text = AlphaCapabilitySummary.ComposeUiText(
            AlphaCapabilityMatrixFactory.FromExistingEvidence(report.Catalog.Catalog));

        // Materialized once with ToList, so the list shows the log entries present at
        // construction.
        LogList.ItemsSource = report.LogSink.Entries.Select(entry => entry.ToChineseLine()).ToList();

        // Elapsed time is FinishedAt minus StartedAt in milliseconds, rounded by F0; for example
        // 1234.6 ms shows as 1235. Release shows "允许" or the blocker count.
        FooterText.Text = $"PelteRex Windows 开发候选 · 启动于 {report.StartedAt:yyyy-MM-dd HH:mm:ss} · " +
                          $"耗时 {(report.FinishedAt - report.StartedAt).TotalMilliseconds:F0} ms · " +
                          "三层状态：CONFIG_WRITTEN / AGENT_LOADED / REQUEST_SUCCEEDED 全部未运行 · " +
                          $"冻结记录：研究快照 {report.Flow.FreezeSnapshotCount} 条，可建夹具 {report.Flow.FreezeAdapterReadyCount} 条，可真实写入 {report.Flow.FreezeWriteReadyCount} 条 · " +
                          $"发布就绪：{(report.Release.Allowed ? "允许" : $"不允许（阻塞项 {report.Release.Blockers.Count} 项）")}";
        // A null flow gives a null state, which RenderFlow draws as the unavailable-flow text.
        RenderFlow(_flow?.State);
        // 恢复扫描只读取固定事务集合；即使没有已确认目标文件，也必须先暴露无法完全确认的恢复材料。
        if (report.OpenTransactions.Count > 0)
        {
            // Rendering recovery overwrites the step heading and body just set by RenderFlow and
            // switches to the flow tab.
            _startupRecovery = StartupRecoveryFactory.Create(_paths);
            RenderStartupRecovery();
        }
    }

    /// <summary>
    /// Does nothing without a flow. Only the welcome step is started; from any step the click then
    /// moves to the update tab, where agents are picked.
    /// </summary>
    private void OnAdvanceClick(object sender, RoutedEventArgs e)
    {
        if (_flow is null)
        {
            return;
        }

        // 首次使用后打开软件库，而不是把“开始真实配置”误放在一个没有可信服务目录的地方。
        if (_flow.State.Step == FlowStep.Welcome)
        {
            RenderFlow(_flow.Start());
        }
        WindowsUpdateTab.IsSelected = true;
    }

    /// <summary>
    /// The placeholder row of an unavailable catalog has a null id and is skipped here.
    /// </summary>
    private void OnCatalogSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_actionsEnabled || _flow is null)
        {
            return;
        }

        if (CatalogList.SelectedItem is not CatalogRow row || row.EntryId is null)
        {
            return;
        }

        RenderFlow(_flow.SelectAgent(row.EntryId));
        FlowTab.IsSelected = true;
    }

    /// <summary>
    /// Without a state, fixed read-only texts are shown and the advance button is disabled. With a
    /// state, the flow's texts are shown first and then overwritten by fixed friendlier texts for
    /// the early steps and by the agent guide for the prepare and configure steps.
    /// </summary>
    private void RenderFlow(FlowState? state)
    {
        if (state is null)
        {
            StepHeadingText.Text = "新手流程不可用（只读模式）";
            StepBodyText.Text = _report.DesignMode && _report.FailureReason.Length > 0
                ? _report.FailureReason + "\n在目录文件恢复之前，PelteRex 不会下载任何东西，也不会写入任何配置。"
                : "目录未通过冻结校验：先修复目录文件，再开始配置流程。";
            NextStepsList.ItemsSource = new[] { "修复目录文件后重新打开 PelteRex。", "不要手工修改目标 Agent 的配置。" };
            BlockedReasonsList.ItemsSource = Array.Empty<string>();
            AdvanceButton.IsEnabled = false;
            return;
        }

        StepHeadingText.Text = state.Heading;
        StepBodyText.Text = state.Body;
        NextStepsList.ItemsSource = state.NextSteps;
        BlockedReasonsList.ItemsSource = state.BlockedReasons;
        // The button caption depends only on whether an agent is already selected.
        AdvanceButton.Content = state.SelectedEntryId is null ? "去软件库选择 Agent →" : "重新选择 Agent →";

        // 用友好界面反映步骤状态
        if (state.Step is FlowStep.Welcome or FlowStep.ChooseAgent)
        {
            StepHeadingText.Text = "先选一个你想使用的 Agent";
            StepBodyText.Text = "从软件库打开详情，再点「查看配置步骤」。我们会说明这个软件能否接入你选择的服务；未验证的配置不会写入。";
            NextStepsList.ItemsSource = new[]
            {
                "选择想用的软件，先看用途和接入方式。",
                "选择接入模式后，仅在该模式需要时填写服务地址和 Key。"
            };
            BlockedReasonsList.ItemsSource = new[]
            {
                "当前真实 Agent 配置适配尚未验收。",
                "配置完成前，不会改动已有软件设置。"
            };
        }

        // 允许界面展示尚未验收的适配说明——但真实写入仍由蓝图未覆盖原因阻断。
        if (state.SelectedEntryId is not null && state.Step is FlowStep.PrepareAgent or FlowStep.ConfigureService)
        {
            // The guide text replaces the heading and body but keeps the next steps and blocked
            // reasons from the flow state.
            var guide = AgentGuide.For(state.SelectedEntryId);
            StepHeadingText.Text = "配置 " + guide.OriginalName;
            StepBodyText.Text = guide.ShortDescription + "\n\n" +
                                guide.BeforeYouStart + "\n\n" +
                                "当前还不能为这个软件自动写入配置。你可以先了解使用方式；支持并验证后，这里才会提供写入按钮。";
        }
    }

    /// <summary>
    /// Steps not listed here, including any added later, fall through to the recovery label.
    /// </summary>
    private static string StepText(FlowStep step) => step switch
    {
        FlowStep.Welcome => "首次启动",
        FlowStep.ChooseAgent => "选择 Agent",
        FlowStep.PrepareAgent => "下载或打开官方入口",
        FlowStep.ConfigureService => "选择适用服务",
        FlowStep.Preview => "配置预览",
        FlowStep.Complete => "写入结果",
        FlowStep.Failure => "失败说明",
        _ => "恢复说明"
    };

    /// <summary>
    /// Returns an empty list unless the source directory is ready and has entries. Each entry
    /// yields one agent row holding only its domestic candidates, numbered from 1 within that
    /// agent, and each source row is registered in _sourceBindings against its entry and link.
    /// </summary>
    private IReadOnlyList<SourceAgentRow> BuildSourceAgents(StartupReport report)
    {
        if (!report.SourceDirectoryReady || report.SourceDirectory.Document?.Entries is not { } entries)
        {
            return Array.Empty<SourceAgentRow>();
        }

        var rows = new List<SourceAgentRow>();
        foreach (var entry in entries)
        {
            var sources = new List<SourceRow>();
            // A null candidate list is treated as empty.
            foreach (var source in (entry.SourceCandidates ?? new()).Where(MainlandSourcePolicy.IsDomesticCandidate))
            {
                // Counts across all candidates of the entry, not only the domestic ones, and
                // includes the source itself; with three candidates in failure domain "x", shared
                // is 3 and the note says the other 2 share it.
                var shared = entry.SourceCandidates!.Count(other => string.Equals(other.FailureDomain, source.FailureDomain, StringComparison.OrdinalIgnoreCase));
                var note = source.Note;
                if (shared > 1)
                {
                    note = AppendNote(note, $"本 Agent 另有 {shared - 1} 个入口共享失败域「{source.FailureDomain}」，不算独立容灾。");
                }
                var row = new SourceRow(
                    sources.Count + 1,
                    entry.EntryId,
                    source.Id,
                    entry.OriginalName,
                    source.Label,
                    source.Kind,
                    source.Scope,
                    SourceRoleText(source.Kind, source.Scope),
                    SourceProbeText(source),
                    source.ObservedDate,
                    source.FailureDomain,
                    source.Url,
                    AppendNote(note, "页面可达不等于安装包身份、版本或 SHA-256 已验证。"));
                sources.Add(row);
                _sourceBindings.Add(row, (entry, source));
            }

            rows.Add(new SourceAgentRow(
                rows.Count + 1,
                entry.EntryId,
                entry.OriginalName,
                entry.Note,
                sources.AsReadOnly()));
        }

        return rows.AsReadOnly();
    }

    /// <summary>
    /// Collects a problem for the main catalog and one for the source directory, and returns both
    /// joined when either applies. Otherwise it reports the agent count and the number of domestic
    /// candidates, with the accepted download source count fixed at 0.
    /// </summary>
    private static string BuildSourceSummary(StartupReport report)
    {
        var problems = new List<string>();
        if (report.DesignMode || !report.CatalogReady || report.Catalog.Catalog is null)
        {
            problems.Add("主目录不可用，处理器拒绝打开/复制：" + report.FailureReason +
                         string.Join("；", report.Catalog.Problems));
        }
        if (!report.SourceDirectoryReady || report.SourceDirectory.Document?.Entries is null)
        {
            problems.Add("来源目录未通过冻结校验，处理器拒绝打开/复制：" +
                         string.Join("；", report.SourceDirectory.Problems));
        }

        if (problems.Count > 0)
        {
            return string.Join("\n", problems);
        }

        var entries = report.SourceDirectory.Document!.Entries;
        return $"{entries.Count} 个 Agent；国内候选页面 {entries.Sum(entry => (entry.SourceCandidates ?? new()).Count(MainlandSourcePolicy.IsDomesticCandidate))} 个；已验收下载源 0 个。" +
               "只展示国内候选；境外来源仅留研发溯源。无VPN验收为0，当前暂不可下载/更新，不提供境外兜底。";
    }

    /// <summary>
    /// Builds "kind · label · 范围：scope"; unknown kinds get a fallback label saying they are not
    /// downloadable.
    /// </summary>
    private static string SourceRoleText(string kind, string scope)
    {
        var label = kind switch
        {
            "DOWNLOAD_PAGE" => "下载网页（非安装包）",
            "PRODUCT_PAGE" => "产品网页（非安装包）",
            "INSTALL_GUIDE" => "安装说明（非安装包）",
            "RELEASE_PAGE" => "发布 / 更新网页（非安装包）",
            "REFERENCE" => "参考 / 规则（非安装包）",
            "STATUS_NOTICE" => "状态说明（非下载）",
            _ => "未知类型（不代表可下载）"
        };
        return kind + " · " + label + " · 范围：" + scope;
    }

    /// <summary>
    /// The raw probe status always leads the text. An HTTP error without a status code shows "错误"
    /// in its place, and unknown statuses read as not probed.
    /// </summary>
    private static string SourceProbeText(AgentSourceLink source)
    {
        var detail = source.ProbeStatus switch
        {
            "PAGE_HTTP_OK" => $"HTTP {source.ProbeHttpStatus}，仅收到响应（不能证明无VPN可用）",
            "HTTP_ERROR" => $"HTTP {source.ProbeHttpStatus?.ToString() ?? "错误"}，页面未确认可达",
            "TLS_ERROR" => "TLS 失败，页面未确认可达",
            "NETWORK_ERROR" => "网络未连通，页面未确认可达",
            _ => "未执行页面探测"
        };
        return source.ProbeStatus + " · " + detail + "；境内无VPN完整下载未验收。";
    }

    /// <summary>
    /// Switching agents loads that agent's sources and selects the first one, or none when the list
    /// is empty. The availability text always begins with the not-downloadable notice and appends
    /// the agent's note.
    /// </summary>
    private void OnSourceAgentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SourceList.ItemsSource = SourceAgentPicker.SelectedItem is SourceAgentRow agent
            ? agent.Sources
            : Array.Empty<SourceRow>();
        SourceList.SelectedIndex = SourceList.Items.Count > 0 ? 0 : -1;
        SourceAvailabilityText.Text = "暂不可下载/更新：尚无已验收的国内无VPN来源。\n" +
                                      ((SourceAgentPicker.SelectedItem as SourceAgentRow)?.Note ?? string.Empty) +
                                      (SourceList.Items.Count == 0 ? "\n未找到合格国内候选，不能改用境外链接。" : "\n下列仅为国内候选，HTTP响应不等于无VPN验收。");
        RefreshSourceSelection();
    }

    private void OnSourceSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshSourceSelection();

    /// <summary>
    /// Cycles to the next source and wraps around, so with 3 sources index 2 goes to 0; a selection
    /// of -1 goes to 0. With one source or none, nothing happens.
    /// </summary>
    private void OnChangeSourceClick(object sender, RoutedEventArgs e)
    {
        if (SourceList.Items.Count > 1)
        {
            SourceList.SelectedIndex = (SourceList.SelectedIndex + 1) % SourceList.Items.Count;
            SourceList.ScrollIntoView(SourceList.SelectedItem);
        }
    }

    private void RefreshSourceSelection()
    {
        // Returns early while any of the three buttons is still null, so calls made before the
        // named elements are assigned do nothing.
        if (SourceOpenButton is null || SourceCopyButton is null || ChangeSourceButton is null)
        {
            return;
        }

        var row = SourceList.SelectedItem as SourceRow;
        // Open and copy are enabled only when the full resolution succeeds; change-source needs at
        // least two entries.
        var canAct = TryResolveSource(row, out _, out _);
        SourceOpenButton.IsEnabled = canAct;
        SourceCopyButton.IsEnabled = canAct;
        ChangeSourceButton.IsEnabled = SourceList.Items.Count > 1;
        SelectedSourceText.Text = row is null ? "没有可选来源。" : "当前选择：" + row.Label + " · " + row.Kind;
        SourceActionText.Text = "选择/换入口仅供查看；尚无已验收的国内无VPN下载源，打开/复制入口保持禁用。";
    }

    /// <summary>
    /// Checks run in stages, and reason is set before each stage, so a false result carries the
    /// code of the first stage that failed. On success url is the row's exact loaded text and
    /// reason becomes "EXACT_LOADED_HTTPS_URL"; on failure url stays empty.
    /// </summary>
    private bool TryResolveSource(SourceRow? row, out string url, out string reason)
    {
        url = string.Empty;
        reason = "MAIN_CATALOG_UNAVAILABLE";
        if (!_actionsEnabled || _report.DesignMode || !_report.CatalogReady || _report.Catalog.Catalog is null)
        {
            return false;
        }

        reason = "SOURCE_DIRECTORY_UNAVAILABLE";
        var directory = _report.SourceDirectory.Document;
        // A directory that turns on automatic artifact failover is refused outright.
        if (!_report.SourceDirectoryReady || directory?.Entries is null || directory.AutomaticArtifactFailoverEnabled)
        {
            return false;
        }

        reason = "URL_NOT_IN_LOADED_DIRECTORY";
        // The row must be a registered instance, belong to the currently selected agent, still be
        // the list's selected item, and its bound entry and link must still be the same objects in
        // the loaded directory, with id, name and URL matching exactly.
        if (row is null ||
            !_sourceBindings.TryGetValue(row, out var binding) ||
            SourceAgentPicker.SelectedItem is not SourceAgentRow selectedAgent ||
            !_sourceAgents.Any(agent => ReferenceEquals(agent, selectedAgent)) ||
            !selectedAgent.Sources.Any(source => ReferenceEquals(source, row)) ||
            !ReferenceEquals(SourceList.SelectedItem, row) ||
            !directory.Entries.Any(entry => ReferenceEquals(entry, binding.Entry)) ||
            binding.Entry.SourceCandidates is null ||
            !binding.Entry.SourceCandidates.Any(source => ReferenceEquals(source, binding.Link)) ||
            !string.Equals(binding.Entry.EntryId, row.EntryId, StringComparison.Ordinal) ||
            !string.Equals(binding.Entry.OriginalName, row.AgentName, StringComparison.Ordinal) ||
            !string.Equals(binding.Link.Id, row.SourceId, StringComparison.Ordinal) ||
            !string.Equals(binding.Link.Url, row.Url, StringComparison.Ordinal) ||
            binding.Link.Enabled)
        {
            return false;
        }

        reason = "NO_MAINLAND_NO_VPN_EVIDENCE";
        // Both policy checks must pass; being a domestic candidate alone is not enough to open.
        if (!MainlandSourcePolicy.IsDomesticCandidate(binding.Link) ||
            !MainlandSourcePolicy.MayOpenAsUserDownload(binding.Link))
        {
            return false;
        }

        reason = "HTTPS_REQUIRED";
        // The URL must have no control characters, parse as absolute, use https, carry no user
        // info and use port 443. For example a URL with an explicit port 8443 fails at this stage.
        if (row.Url.Any(char.IsControl) ||
            !Uri.TryCreate(row.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.Port != 443)
        {
            return false;
        }

        url = row.Url;
        reason = "EXACT_LOADED_HTTPS_URL";
        return true;
    }

    /// <summary>
    /// A blank current note is replaced by the addition; otherwise the two are joined with "；".
    /// </summary>
    private static string AppendNote(string current, string addition)
        => string.IsNullOrWhiteSpace(current) ? addition : current + "；" + addition;

    /// <summary>
    /// An unavailable catalog yields a single placeholder row with a null id so that selecting it
    /// starts nothing. Otherwise rows follow catalog order, numbered from 1.
    /// </summary>
    private static IReadOnlyList<CatalogRow> BuildRows(StartupReport report)
    {
        if (!report.CatalogReady || report.Catalog.Catalog is null)
        {
            return new List<CatalogRow>
            {
                new(0, "（目录不可用）", "目录未通过冻结校验。", "请先修复目录文件再继续。", null)
            };
        }

        var rows = new List<CatalogRow>();
        rows.AddRange(report.Catalog.Catalog.Entries.Select((entry, index) => new CatalogRow(
            index + 1,
            entry.OriginalName,
            entry.ProductIdentity,
            entry.HonestStatusText,
            entry.Id)));
        return rows;
    }

    private void OnOpenSourceLinkClick(object sender, RoutedEventArgs e)
    {
        HandleSourceClick(sender, e, copy: false);
    }

    private void OnCopySourceLinkClick(object sender, RoutedEventArgs e)
    {
        HandleSourceClick(sender, e, copy: true);
    }

    /// <summary>
    /// The sender must be this window's matching button and the event must be a Button click; any
    /// other caller is refused with "NOT_CLICKED". The URL is resolved again at click time rather
    /// than trusting the buttons' enabled state.
    /// </summary>
    private void HandleSourceClick(object sender, RoutedEventArgs e, bool copy)
    {
        var expectedButton = copy ? SourceCopyButton : SourceOpenButton;
        if (!ReferenceEquals(sender, expectedButton) || !ReferenceEquals(e.RoutedEvent, Button.ClickEvent))
        {
            SetSourceAction("NOT_CLICKED", "拒绝：必须明确点击本窗口的打开或复制按钮；不接受任意 Tag URL。");
            return;
        }

        if (!TryResolveSource(SourceList.SelectedItem as SourceRow, out var url, out var reason))
        {
            SetSourceAction(reason, "拒绝：无国内无VPN验收证据，或所选来源未通过目录身份校验；不会改用境外链接。");
            return;
        }

        try
        {
            // With a recorder present, only the authorized action is recorded, and neither the
            // browser nor the clipboard is touched.
            if (_sourceRecorder is not null)
            {
                if (copy)
                {
                    _sourceRecorder.RecordCopy(url);
                }
                else
                {
                    _sourceRecorder.RecordOpen(url);
                }

                SetSourceAction(copy ? "RECORDED_COPY" : "RECORDED_OPEN", "程序化检查只记录授权后的动作；未打开浏览器、未修改剪贴板。");
            }
            else if (copy)
            {
                Clipboard.SetText(url);
                SetSourceAction("COPIED", "已复制所选网页链接；未发网络请求。");
            }
            else
            {
                // Shell execution hands the https URL to the system's default handler.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                SetSourceAction("BROWSER_REQUESTED", "已请求系统浏览器打开所选网页；不表示页面可达或安装包验证成功。");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or COMException)
        {
            SetSourceAction("ACTION_FAILED", "动作未完成（" + ex.GetType().Name + "）；没有切换来源或自动重试。");
        }
    }

    private void SetSourceAction(string code, string message)
    {
        LastSourceActionCode = code;
        SourceActionText.Text = message;
    }

    /// <summary>
    /// Lets a check drive the same gate with any sender and arguments, so refused and accepted
    /// paths can be exercised without a real click.
    /// </summary>
    internal void ExerciseSourceEventForCheck(bool copy, object sender, RoutedEventArgs args)
        => HandleSourceClick(sender, args, copy);
    private void OnOpenRegisterClick(object sender, RoutedEventArgs e)
    {
        OpenAlphaEntry("https://alpha.example/register?aff=REFERRAL_CODE", RegisterUrlText);
    }

    private void OnOpenTopUpClick(object sender, RoutedEventArgs e)
    {
        OpenAlphaEntry("https://alpha.example/console/topup", TopUpUrlText);
    }

    /// <summary>
    /// The status text reports only whether the launcher accepted the URL, not whether the page
    /// loaded.
    /// </summary>
    private void OpenAlphaEntry(string url, TextBlock status)
    {
        status.Text = _alphaBrowser.TryOpen(url)
            ? "已交给默认浏览器打开；登录与充值在 Alpha 官网完成。"
            : "未能打开默认浏览器，请检查 Windows 默认浏览器设置后重试。";
    }

    private void OnMockInitClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        // A note returned by the panel replaces the target text, then RenderMock redraws the
        // panel.
        var note = panel.EnsureReady();
        MockTargetText.Text = note ?? string.Empty;
        RenderMock(panel, panel.State);
    }

    private void OnMockSelectClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        RenderMock(panel, panel.SelectTarget());
    }

    private void OnMockImportClick(object sender, RoutedEventArgs e)
    {
        // The key is read and the box cleared before the read-only check, so even a refused import
        // leaves no key in the control.
        var secret = MockKeyBox.Password;
        // 秘密只在内存中短暂使用；无论成功失败都立即从控件清除。
        MockKeyBox.Clear();
        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        // The confirm checkbox counts only when it is exactly checked; an indeterminate state
        // passes false.
        RenderMock(panel, panel.ImportKey(secret, MockConfirmCheck.IsChecked == true));
    }

    private void OnMockPreviewClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        RenderMock(panel, panel.Preview());
    }

    private void OnMockApplyClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        RenderMock(panel, panel.Apply(MockConfirmCheck.IsChecked == true));
    }

    private void OnMockRestoreClick(object sender, RoutedEventArgs e)
    {
        // 先恢复阻断启动期间由 StartupRecovery 扫描到的事务，再初始化/恢复 Mock。
        if (_startupRecovery is not null)
        {
            // Only the first pending transaction is handled per click; each later click takes the
            // next one.
            var item = _startupRecovery.Scan().FirstOrDefault();
            if (item is not null)
            {
                var confirmed = System.Windows.MessageBox.Show(
                    this,
                    "恢复事务 " + item.TransactionId + " 的受管文件到写入前状态？\n" + item.ChineseMessage,
                    "确认恢复",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
                // Declining the dialog still calls Restore, passing false as the confirmation, and
                // the returned message is shown either way.
                var startupResult = _startupRecovery.Restore(item.TransactionId, confirmed);
                MockOutcomeText.Text = startupResult.ChineseMessage;
                RenderStartupRecovery();
                // Returning here keeps a startup recovery click from also running a mock restore.
                return;
            }
        }

        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        RenderMock(panel, panel.Restore(MockConfirmCheck.IsChecked == true));
    }

    /// <summary>
    /// Requires _startupRecovery to be set; it is called only after the constructor created it or
    /// after a recovery step. Restore is enabled only when mutation is available and at least one
    /// pending item is not the "UNCONFIRMABLE-JOURNAL" entry; all other mock inputs are disabled.
    /// </summary>
    private void RenderStartupRecovery()
    {
        var statuses = _startupRecovery!.Scan();
        StepHeadingText.Text = statuses.Count > 0 ? "存在待恢复的配置事务" : "持久事务恢复已完成";
        StepBodyText.Text = string.Join("\n", statuses.Select(item => item.TransactionId + "：" + item.ChineseMessage));
        MockPanelRoot.Visibility = Visibility.Visible;
        MockModeLabel.Text = "持久事务恢复（不是新建离线 Mock）";
        MockStateText.Text = StepBodyText.Text;
        // Lists every target path of every pending transaction, one per line.
        MockTargetText.Text = string.Join("\n", statuses.SelectMany(item => item.TargetPaths));
        MockRestoreButton.Content = "恢复待处理事务";
        MockRestoreButton.IsEnabled = _startupRecovery.MutationAvailable && statuses.Any(item => item.TransactionId != "UNCONFIRMABLE-JOURNAL");
        if (!_startupRecovery.MutationAvailable && statuses.Count > 0)
        {
            MockStateText.Text += "\n尚无已验证的恢复适配器与写入占用：保持只读，恢复材料继续保留。";
        }
        foreach (var button in new[] { MockInitButton, MockSelectButton, MockImportButton, MockPreviewButton, MockApplyButton, MockCancelButton })
        {
            button.IsEnabled = false;
        }
        MockKeyBox.IsEnabled = false;
        MockConfirmCheck.IsEnabled = false;
        FlowTab.IsSelected = true;
    }

    private void OnMockCancelClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetMockPanel(out var panel))
        {
            RefuseInReadOnly();
            return;
        }

        RenderMock(panel, panel.Cancel());
    }

    private void RefuseInReadOnly()
    {
        MockStateText.Text = "只读模式：目录不可用或未通过冻结校验，离线 Mock 也不允许初始化或写入。";
        MockOutcomeText.Text = "被拒绝原因：" + (_report.FailureReason.Length > 0 ? _report.FailureReason : "目录未通过冻结校验。");
        MockPreviewList.ItemsSource = Array.Empty<string>();
        MockConfigText.Text = string.Empty;
        MockTargetText.Text = "未创建可丢弃目标（只读模式）。";
    }

    /// <summary>
    /// Hides the advance button and the mock panel and disables all seven mock buttons, the
    /// checkbox and the key box, then writes the refusal texts.
    /// </summary>
    private void LockDownForReadOnly()
    {
        AdvanceButton.IsEnabled = false;
        AdvanceButton.Visibility = Visibility.Collapsed;
        MockPanelRoot.Visibility = Visibility.Collapsed;
        foreach (var button in new[] { MockInitButton, MockSelectButton, MockImportButton, MockPreviewButton, MockApplyButton, MockRestoreButton, MockCancelButton })
        {
            button.IsEnabled = false;
        }
        MockConfirmCheck.IsEnabled = false;
        MockKeyBox.IsEnabled = false;
        MockModeLabel.Text = "只读模式：离线 Mock 区块已关闭。";
        RefuseInReadOnly();
    }

    /// <summary>
    /// Shows the target path and a shortened config hash once the panel is ready, and sets the five
    /// action buttons from the wizard state; the init and select buttons are left unchanged here.
    /// </summary>
    private void RenderMock(MockLoopPanel panel, WizardState state)
    {
        MockModeLabel.Text = "离线 Mock 模式：仅可丢弃目录 + 假 Key + 夹具适配器；不接触真实 Agent、真实凭据或真实介质。";
        var sha = panel.ConfigSha256();
        // Hashes of 16 or more characters are cut to their first 16 plus an ellipsis, so a
        // 64-character hex hash shows 16 characters; shorter values show whole.
        var shortSha = sha.Length >= 16 ? sha[..16] + "…" : sha;
        MockTargetText.Text = panel.Ready
            ? $"可丢弃目标：{panel.ConfigPath}（当前哈希 {shortSha}）"
            : "可丢弃根目录：" + panel.TargetRoot + "（尚未初始化，先点「初始化离线 Mock 目标」）";
        MockStateText.Text = state.Heading + "\n" + state.Body;
        MockOutcomeText.Text = "最近结果：" + state.LastMessage + (state.TransactionId is null ? string.Empty : "（事务 " + state.TransactionId + "）");
        MockConfigText.Text = panel.Ready ? "只读核对：目标文件哈希 " + sha : string.Empty;
        MockPreviewList.ItemsSource = state.Preview is null
            ? Array.Empty<string>()
            : state.Preview.Changes.Select(change => $"{(change.IsSecret ? "（秘密）" : string.Empty)}{change.FieldPath}：{change.BeforeMasked} → {change.AfterMasked}").ToList();
        MockImportButton.IsEnabled = state.CanImportKey;
        MockPreviewButton.IsEnabled = state.CanPreview;
        MockApplyButton.IsEnabled = state.CanApply;
        MockRestoreButton.IsEnabled = state.CanRestore;
        MockCancelButton.IsEnabled = state.CanCancel;
        // Blocked reasons are appended after the last outcome, joined with "；".
        if (state.BlockedReasons.Count > 0)
        {
            MockOutcomeText.Text += "\n被阻断原因：" + string.Join("；", state.BlockedReasons);
        }
    }
    /// <summary>
    /// Captures the gate flags and the visible state of the key controls, so a check can compare
    /// them with what the report demands.
    /// </summary>
    internal UiGateReport CaptureUiGateReport()
    {
        return new UiGateReport(
            _report.DesignMode,
            _report.CatalogReady,
            _actionsEnabled,
            _report.FailureReason,
            AdvanceButton.IsEnabled,
            AdvanceButton.Visibility == Visibility.Visible,
            MockPanelRoot.Visibility == Visibility.Visible,
            MockInitButton.IsEnabled,
            MockApplyButton.IsEnabled,
            StepHeadingText.Text,
            CatalogList.Items.Count);
    }

    /// <summary>
    /// Clicks are raised in the order init, select, preview, apply, so each step sees the state
    /// left by the one before; every handler still passes through TryGetMockPanel.
    /// </summary>
    internal void ExerciseMockEntryPoints()
    {
        // 真实 Click 事件入口；逐个点击，不借助屏幕坐标。
        RaiseClick(MockInitButton);
        RaiseClick(MockSelectButton);
        RaiseClick(MockPreviewButton);
        RaiseClick(MockApplyButton);
    }

    /// <summary>
    /// Raises the routed Click event on the button itself, so the handlers wired to it run as for a
    /// user click.
    /// </summary>
    private static void RaiseClick(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
