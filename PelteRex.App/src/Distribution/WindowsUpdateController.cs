/*
 * Drives an update-center view. It builds rows from the startup catalog, restores signed download
 * tasks when the view loads, fetches and verifies a signed release catalog on refresh, and runs
 * resumable downloads, cancellation with partial-file deletion and the opening of verified
 * installers. View events enter through OnAction and HandleAction, which use _busy and
 * _dispatching so that only one operation runs at a time, and they check media authorization
 * before any new action. Begin and End bracket long operations and own the CancellationTokenSource
 * that pause, cancel, media loss and the action budget all trigger. Task identities in _tasks are
 * persisted together with the signed catalog envelope after each change, so a later session can
 * verify them again before resuming.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using PelteRex.App.Startup;
using PelteRex.App.Updates;
using PelteRex.Core.Distribution;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Platform.Windows.Desktop;

namespace PelteRex.App.Distribution;

public sealed class WindowsUpdateController : IDisposable
{
    private readonly WindowsUpdateCenter _view;
    private readonly StartupReport _report;
    private readonly IAuthorizationMediaProbe _media;
    private readonly HttpClient _http;
    private readonly WindowsUpdateServices _services;
    private readonly IDownloadLocationProvider? _downloadLocations;
    /// <summary>
    /// Signed catalog text stored alongside the tasks; PersistTasks writes nothing while this is
    /// null, so no task index is saved before a catalog has been accepted.
    /// </summary>
    private string? _signedEnvelope;
    /// <summary>
    /// Releases of the current catalog for this machine's Windows architecture, keyed by product
    /// id, and only for ids that already have a row.
    /// </summary>
    private readonly Dictionary<string, DesktopRelease> _releases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UpdateCenterRow> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Product id mapped to the final path of a package whose length and hash checked out;
    /// OpenInstaller opens only paths found here.
    /// </summary>
    private readonly Dictionary<string, string> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Incomplete downloads that can be resumed or cancelled; CancelPartial refuses any id that is
    /// not in here.
    /// </summary>
    private readonly Dictionary<string, ResumableDownloadRequest> _pendingRequests = new(StringComparer.Ordinal);
    private readonly DistributionTaskStore _taskStore;
    /// <summary>
    /// Persisted task identities. Unlike _pendingRequests, completed tasks stay here, and entries
    /// are removed only on cancellation.
    /// </summary>
    private readonly Dictionary<string, ResumableDownloadRequest> _tasks = new(StringComparer.Ordinal);
    private DistributionCatalog? _catalog;
    private ResumableDownloader? _downloader;
    private CancellationTokenSource? _operation;
    private string _downloadRoot;
    /// <summary>
    /// True when the root is the fixed downloads directory or a folder the user picked; while
    /// false, Download plans the location again using the release size.
    /// </summary>
    private bool _downloadRootExplicit;
    private string? _activeId;
    private ResumableDownloadRequest? _activeRequest;
    private readonly TimeSpan _downloadTimeout;
    private readonly TimeSpan _idleTimeout;
    /// <summary>
    /// Set by Cancel and cleared by Pause; Download reads it after its source loop to decide
    /// whether the partial file is deleted.
    /// </summary>
    private bool _cancelDelete;
    /// <summary>
    /// _busy marks an operation bracketed by Begin and End, while _dispatching blocks overlapping
    /// handlers while an await is pending.
    /// </summary>
    private bool _disposed, _busy, _dispatching;

    public WindowsUpdateController(WindowsUpdateCenter view, StartupReport report)
        : this(view, report, WindowsUpdateServices.Production()) { }

    internal WindowsUpdateController(
        WindowsUpdateCenter view,
        StartupReport report,
        WindowsUpdateServices services,
        TimeSpan? downloadTimeout = null,
        TimeSpan? idleTimeout = null)
    {
        _view = view; _report = report; _services = services;
        _media = services.MediaProbe; _http = services.Http;
        _taskStore = new DistributionTaskStore(Path.Combine(report.Paths.StateDirectory, "distribution-tasks.dpapi"));
        // A requested timeout is used only when it is below four hours; null or anything longer
        // becomes four hours. For example, 6 h becomes 4 h and 30 min stays 30 min.
        _downloadTimeout = downloadTimeout is { } requested && requested < TimeSpan.FromHours(4)
            ? requested : TimeSpan.FromHours(4);
        _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
        _downloadLocations = services.DownloadLocations;
        // Plans with size zero only for the first display; because the root is then not explicit,
        // Download plans again with the real package size.
        var plan = _downloadLocations?.Plan(0);
        _downloadRoot = _downloadLocations is null ? report.Paths.DownloadsDirectory : plan?.PlannedPath ?? string.Empty;
        _downloadRootExplicit = _downloadLocations is null;
        // Shows a placeholder instead of a path when the plan needs the user to choose or the
        // planned path is empty.
        _view.SetDownloadDirectory(plan?.RequiresUserSelection == true || string.IsNullOrWhiteSpace(_downloadRoot)
            ? "未选择：请明确选择保存位置" : _downloadRoot);
        // Each startup catalog entry gets a row that cannot be downloaded until a signed catalog
        // is applied.
        foreach (var entry in report.Catalog.Catalog?.Entries ?? [])
            _rows[entry.Id] = new(entry.Id, entry.OriginalName, "尚未检测", "等待已批准的签名目录", "Windows", 0,
                "尚未下载", "真实原生配置适配尚未验收") { CanDownload = false };
        _view.SetRows(_rows.Values);
        if (_rows.Count > 0) _view.TrySelectRow(_rows.Keys.First());
        // Checked in order: design mode or an unready catalog first, then a missing endpoint or
        // trust anchors, then the restricted-action gate. Null means the view stays editable.
        var preState = report.DesignMode || !report.CatalogReady ? "启动目录不可用：更新中心保持只读。"
            : _services.CatalogEndpoint is null || _services.TrustAnchors.Count == 0
            ? "签名分发尚未部署；介质授权与原生适配器也须独立验收。暂不能下载，已有文件不会受到影响。"
            : !report.RestrictedAction.Allowed ? report.RestrictedAction.ChineseMessage : null;
        _view.SetReadOnly(preState);
        _view.SetStatus(preState ?? "点击检查更新；不会自动下载、安装或替换配置。");
        // Handlers are attached only after the initial rows and status are set.
        _view.ActionRequested += OnAction; _view.Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Unsubscribes first so the restore runs once even if Loaded fires again.
        _view.Loaded -= OnLoaded;
        await RestoreForCheck();
    }

    internal async Task RestoreForCheck()
    {
        // Restores only before any catalog has been applied and when trust anchors exist;
        // _dispatching then holds off user actions until the restore finishes.
        if (_disposed || _busy || _dispatching || _catalog is not null || _services.TrustAnchors.Count == 0) return;
        _dispatching = true;
        try
        {
            var snapshot = _taskStore.Read();
            if (snapshot is null) return;
            var checkpoint = new CatalogCheckpointStore(
                Path.Combine(_report.Paths.StateDirectory, "distribution-checkpoint.json")).Read();
            // The stored envelope is verified again against the trust anchors, the current time
            // and the saved checkpoint, so tasks are never restored from an unverified index.
            var verified = DistributionTaskStore.VerifyForRecovery(
                snapshot.SignedEnvelope, _services.TrustAnchors, DateTimeOffset.UtcNow, checkpoint);
            if (!verified.Accepted || verified.Catalog is null)
            {
                _view.SetStatus(verified.ChineseMessage);
                return;
            }
            // A task is kept only if exactly one Windows release for this OS architecture has its
            // id and matches its identity. SingleOrDefault throws InvalidOperationException on
            // duplicates, which the catch below turns into a status.
            foreach (var (id, request) in snapshot.Tasks)
            {
                var release = verified.Catalog.Releases.SingleOrDefault(r => r.ProductId == id
                    && r.Platform == "windows"
                    && r.Architecture == RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
                if (release is not null && DistributionTaskStore.MatchesRelease(request, release))
                    _tasks[id] = request;
            }
            await ApplyCatalog(verified);
            // The read-only state is lifted only when the startup checks that set it in the
            // constructor pass.
            if (!_report.DesignMode && _report.CatalogReady && _report.RestrictedAction.Allowed)
                _view.SetReadOnly(null);
            // For an expired catalog, ApplyCatalog has already disabled download and resume, so
            // only cancellation and refresh remain.
            _view.SetStatus(_catalog!.ExpiresAtUtc <= DateTimeOffset.UtcNow
                ? "已恢复过期目录的任务身份；可以取消清理或刷新，不能继续下载或打开安装器。"
                : "已重新核对本地下载任务与完整文件；安装和配置状态仍独立验证。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            // No file is touched on this path; the view only reports that the index failed.
            _view.SetStatus("本地任务索引未通过认证或身份检查；未接管或删除任何文件。");
        }
        finally
        {
            _dispatching = false;
        }
    }

    private void PersistTasks()
    {
        // Saves a copy of _tasks, so later changes to the live dictionary do not alter the
        // snapshot being written.
        if (_signedEnvelope is not null)
            _taskStore.Save(new DistributionTaskSnapshot(
                _signedEnvelope, new Dictionary<string, ResumableDownloadRequest>(_tasks, StringComparer.Ordinal)));
    }

    /// <summary>
    /// Forwards to HandleAction, which ExecuteForCheck can also await directly.
    /// </summary>
    private async void OnAction(object? sender, UpdateCenterActionRequestedEventArgs e) => await HandleAction(e);

    internal Task ExecuteForCheck(UpdateCenterAction action, string id)
        => HandleAction(new UpdateCenterActionRequestedEventArgs(action, id));

    internal ResumableDownloadRequest? PendingRequestForCheck(string id)
        => _pendingRequests.GetValueOrDefault(id);

    private async Task HandleAction(UpdateCenterActionRequestedEventArgs e)
    {
        if (_disposed) return;
        // Pause and Cancel for the active row are honored even while busy. They only cancel the
        // token; Download's finally block records the result, and _cancelDelete decides whether
        // the partial file is deleted.
        if (e.Action == UpdateCenterAction.Pause && _busy && e.SelectedId == _activeId)
        {
            _cancelDelete = false; _operation?.Cancel(); return;
        }
        if (e.Action == UpdateCenterAction.Cancel && _busy && e.SelectedId == _activeId)
        {
            _cancelDelete = true; _operation?.Cancel(); return;
        }
        // Any other action during a running or dispatching operation is dropped without a message.
        if (_busy || _dispatching) return;
        // Rechecks the view's enabled actions, so a stale click on a disabled control is ignored.
        if (!_view.CaptureUiState().EnabledActions.GetValueOrDefault(e.Action)) return;
        _dispatching = true;
        try
        {
            if (_report.DesignMode || !_report.CatalogReady) { _view.SetReadOnly("目录未通过启动检查，不能操作。"); return; }
            // Choosing a folder does not need media authorization, so it is handled before
            // MediaAllowed.
            if (e.Action == UpdateCenterAction.SelectFolder)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择安装包保存位置（不是程序安装位置）", Multiselect = false };
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    // With a location provider, the chosen folder must be accepted and its
                    // TrustedPath replaces the raw choice; without a provider, the raw folder name
                    // is used.
                    var decision = _downloadLocations?.ValidateExplicitFolder(dialog.FolderName);
                    if (decision is not null && !decision.Accepted) { _view.SetStatus(decision.ChineseReason); return; }
                    _downloadRoot = decision?.TrustedPath ?? dialog.FolderName;
                    _downloadRootExplicit = true;
                    _view.SetDownloadDirectory(_downloadRoot);
                    _view.SetStatus("已明确选择保存位置：" + _downloadRoot);
                }
                return;
            }
            if (!await MediaAllowed()) return;
            switch (e.Action)
            {
                case UpdateCenterAction.Refresh: await Refresh(); break;
                case UpdateCenterAction.Download:
                case UpdateCenterAction.Resume:
                    // Download and Resume share one path; Download decides whether it is resuming
                    // from _pendingRequests.
                    if (e.SelectedId is not null) await Download(e.SelectedId); break;
                case UpdateCenterAction.Cancel:
                    if (e.SelectedId is not null) await CancelPartial(e.SelectedId); break;
                case UpdateCenterAction.OpenInstaller:
                    if (e.SelectedId is not null) await OpenInstaller(e.SelectedId); break;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            // The listed exception types, including those thrown by EnsureCurrentRelease, become
            // one generic status. Busy state is reset by the callees' own finally blocks.
            _view.SetStatus("当前操作未完成，未报告安装成功。请检查目录、空间或重新获取已签名的发布清单。");
        }
        finally { _dispatching = false; }
    }

    private async Task<bool> MediaAllowed()
    {
        // Probes the media on every call, so each check reflects the current state.
        var decision = RestrictedActionGate.DecideForNewActions(await _media.ProbeAsync());
        if (!decision.Allowed) _view.SetStatus(decision.ChineseMessage);
        return decision.Allowed;
    }

    private async Task Refresh()
    {
        // Without an endpoint or trust anchors, no network request is made.
        if (_services.CatalogEndpoint is not { } endpoint || _services.TrustAnchors.Count == 0)
        {
            _view.SetStatus("发布服务器尚未配置，没有发起请求。"); return;
        }
        // Creates the operation token that the fetch below can be cancelled with.
        Begin(null);
        try
        {
            var checkpoint = new CatalogCheckpointStore(
                Path.Combine(_report.Paths.StateDirectory, "distribution-checkpoint.json"));
            var result = await new DistributionCatalogClient(_http).FetchAsync(
                endpoint, _services.TrustAnchors, DateTimeOffset.UtcNow, checkpoint.Read(), _operation!.Token);
            if (!result.Accepted || result.Catalog is null) { _view.SetStatus(result.ChineseMessage); return; }
            // Media is checked again because it may have changed during the network wait.
            if (!await MediaAllowed()) return;
            // Each pending task must still match a release of the new catalog. Otherwise the
            // catalog is rejected before the checkpoint is saved, so old task identities stay
            // resumable or cancellable.
            if (_pendingRequests.Any(p => !result.Catalog.Releases.Any(r =>
                    r.ProductId == p.Key && DistributionTaskStore.MatchesRelease(p.Value, r))))
            {
                _view.SetStatus("新目录改变了暂停任务身份；请先取消旧任务，再采用新目录。旧目录到期不影响取消清理。");
                return;
            }
            // The checkpoint advances only after the catalog passed verification, media and task
            // checks.
            checkpoint.Save(result);
            await ApplyCatalog(result);
            // Saves the tasks again with the newly accepted envelope.
            PersistTasks();
            _view.SetStatus($"签名目录序号 {_catalog!.Sequence} 已核对；当前 Windows 架构可下载 {_releases.Count} 项。软件原厂签名、安装和配置仍分别验证。");
        }
        finally { End(); }
    }

    private async Task ApplyCatalog(CatalogVerification result)
    {
        _catalog = result.Catalog;
        _signedEnvelope = result.SignedEnvelope;
        // Clears derived state; _pendingRequests is kept so that paused tasks survive a refresh.
        _releases.Clear(); _completed.Clear();
        // Each row is reset to not downloadable, so products absent from this catalog stay
        // disabled.
        foreach (var id in _rows.Keys.ToArray()) _rows[id] = new(id, _rows[id].Name, "尚未检测", "当前目录无适用发行物", "Windows", 0, "尚未下载", "真实原生配置适配尚未验收") { CanDownload = false };
        // The downloader is limited to the origins allowed by any trust anchor, with duplicates
        // removed.
        _downloader = new ResumableDownloader(_http, _services.TrustAnchors.SelectMany(a => a.AllowedOrigins).Distinct().Select(o => new Uri(o)));
        var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        var snapshot = _services.ReadInstalledApplications();
        foreach (var release in _catalog.Releases.Where(r => r.Platform == "windows" && r.Architecture == architecture))
        {
            if (!_rows.ContainsKey(release.ProductId)) continue;
            _releases[release.ProductId] = release;
            // An install record matches when its product name is one of the release's display
            // names, compared case-insensitively, and its publisher is equal.
            var matches = snapshot.Entries.Where(p => release.InstalledDisplayNames.Contains(p.ProductName, StringComparer.OrdinalIgnoreCase)
                && string.Equals(p.Publisher, release.Publisher, StringComparison.OrdinalIgnoreCase)).ToArray();
            // One match gives its version, or a version-unknown text. Several matches ask for
            // confirmation. No match is reported as unknown if the registry read had errors, and
            // as not found otherwise.
            var installed = matches.Length == 1 ? matches[0].InstalledVersion ?? "已发现，版本未知"
                : matches.Length > 1 ? "发现多个安装记录，需确认" : snapshot.ReadErrors.Count > 0 ? "检测不完整，状态未知" : "未发现匹配安装记录";
            var sameInstalled = matches.Length == 1 && matches[0].InstalledVersion == release.Version;
            _rows[release.ProductId] = new(release.ProductId, _rows[release.ProductId].Name, installed, release.Version, release.Architecture,
                release.SizeBytes, sameInstalled ? "检测到推荐版本，安装包尚未下载" : "有已批准的桌面安装包", "原生配置能力独立验收，不由下载推导")
            {
                CanDownload = _catalog.ExpiresAtUtc > DateTimeOffset.UtcNow && release.IsCompatibleWithWindows(_services.WindowsVersion()),
                InstallVerificationState = matches.Length == 1 ? "已发现注册表记录；未验证程序运行" : "尚未验证安装"
            };
            if (!release.IsCompatibleWithWindows(_services.WindowsVersion()))
                _rows[release.ProductId] = _rows[release.ProductId] with { DownloadState = $"需要 Windows {release.MinimumWindowsVersion} 或更高版本" };
            // For a task matching this release, a complete file is checked first. If it verifies,
            // it goes to _completed; otherwise the request becomes pending again.
            if (_tasks.TryGetValue(release.ProductId, out var request) && DistributionTaskStore.MatchesRelease(request, release))
            {
                var partial = _downloader.InspectPartialState(request);
                var inspection = await _downloader.InspectCompletedAsync(request);
                var verified = inspection?.Result == ResumableDownloadResult.Success;
                if (verified) _completed[release.ProductId] = inspection!.FinalPath!;
                else _pendingRequests[release.ProductId] = request;
                _rows[release.ProductId] = _rows[release.ProductId] with
                {
                    IsCachedPackageVerified = verified && _catalog.ExpiresAtUtc > DateTimeOffset.UtcNow
                        && release.IsCompatibleWithWindows(_services.WindowsVersion()),
                    CanDownload = false,
                    CanResume = !verified
                        && (partial is null || partial.Result == ResumableDownloadResult.Incomplete)
                        && (request.RemainingActiveBudget is { } rb && rb > TimeSpan.Zero && request.ResumeCount < 3)
                        && _rows[release.ProductId].CanDownload,
                    CanCancelDelete = !verified,
                    DownloadState = verified ? "已重新核对完整文件长度与 SHA-256；尚未验证安装" : inspection?.ChineseMessage ?? _rows[release.ProductId].DownloadState
                };
            }
        }
        _view.SetRows(_rows.Values);
    }

    private void EnsureCurrentRelease(string id)
    {
        // The InvalidOperationException thrown here reaches the catch in HandleAction as a generic
        // status.
        if (_catalog is null || _catalog.ExpiresAtUtc <= DateTimeOffset.UtcNow || !_releases.ContainsKey(id) || _downloader is null) throw new InvalidOperationException("发行物目录未就绪或已过期。");
        if (!_releases[id].IsCompatibleWithWindows(_services.WindowsVersion())) throw new InvalidOperationException("本机 Windows 版本不满足签名最低版本。");
    }

    /// <summary>
    /// Targets root/product/version/architecture with the controller's total and idle timeouts;
    /// Download overrides the budget fields.
    /// </summary>
    private ResumableDownloadRequest Request(DesktopRelease release, string url)
        => new(new Uri(url), release.Version, release.SizeBytes, release.Sha256,
            Path.Combine(_downloadRoot, release.ProductId, release.Version, release.Architecture), release.FileName, _downloadTimeout, _idleTimeout);

    private async Task Download(string id)
    {
        EnsureCurrentRelease(id);
        var release = _releases[id];
        // A pending task without budget, with zero budget or with three resumes is refused before
        // any location or network work.
        if (_pendingRequests.TryGetValue(id, out var pending) && (pending.RemainingActiveBudget is not { } activeBudget
            || activeBudget <= TimeSpan.Zero || pending.ResumeCount >= 3))
        { _view.SetStatus("任务累计运行预算或继续次数已耗尽，请取消清理后明确新建下载。"); return; }
        // An automatic location is planned with the real package size unless the user already
        // chose one.
        if (!_downloadRootExplicit && _downloadLocations is not null)
        {
            var plan = _downloadLocations.Plan(release.SizeBytes);
            if (plan.RequiresUserSelection || string.IsNullOrWhiteSpace(plan.PlannedPath))
            {
                _view.SetStatus(plan.ChineseReason);
                _view.SetDownloadDirectory("未选择：请明确选择保存位置");
                return;
            }
            _downloadRoot = plan.PlannedPath;
            _view.SetDownloadDirectory(_downloadRoot);
            _view.SetStatus(plan.ChineseReason);
        }
        if (string.IsNullOrWhiteSpace(_downloadRoot)) { _view.SetStatus("未选择下载保存位置；不会自动使用系统盘。"); return; }
        Begin(id);
        _cancelDelete = false;
        _activeRequest = null;
        var resuming = _pendingRequests.TryGetValue(id, out var prior);
        // A new task gets a 12 h total budget; a resumed task keeps its remaining budget, with a
        // missing value treated as zero.
        var taskBudget = resuming ? prior!.RemainingActiveBudget ?? TimeSpan.Zero : TimeSpan.FromHours(12);
        var resumeCount = resuming ? prior!.ResumeCount + 1 : 0;
        // The action budget is the smaller of the task budget and the per-action timeout. For
        // example, 5 h remaining with a 4 h timeout gives 4 h, while 1 h remaining gives 1 h and a
        // deadline one hour from now.
        var actionBudget = taskBudget < _downloadTimeout ? taskBudget : _downloadTimeout;
        var deadline = DateTimeOffset.UtcNow.Add(actionBudget);
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        // The timeout cancels the same token as Pause and Cancel, so all three share one exit
        // path.
        _operation!.CancelAfter(actionBudget);
        _rows[id] = _rows[id] with { CanPause = true, CanCancelDelete = true, CanDownload = false, CanResume = false, DownloadState = "正在下载（尚未验证）", IsCachedPackageVerified = false };
        _view.SetRows(_rows.Values);
        // A separate token stops the media watcher independently of the download token.
        using var watch = new CancellationTokenSource();
        var mediaWatch = WatchMedia(watch.Token);
        try
        {
            ResumableDownloadOutcome? outcome = null;
            // A resumed task continues only from its recorded source; the other sources of the
            // signed catalog are tried only for a new task.
            var urls = resuming ? [pending!.SourceUri.AbsoluteUri] : release.DownloadUrls;
            foreach (var url in urls)
            {
                // Each source gets only what is left of the action budget after the sources
                // already tried.
                var slice = actionBudget - elapsed.Elapsed;
                if (slice <= TimeSpan.Zero || _operation.IsCancellationRequested) break;
                // RemainingActiveBudget is stored as if the whole action budget were spent, for
                // example 12 h − 4 h = 8 h. An interrupted session then cannot gain time, and the
                // finally block corrects the value to the time actually used.
                _activeRequest = (resuming ? pending! : Request(release, url)) with
                {
                    TotalTimeout = slice, DeadlineUtc = deadline,
                    RemainingActiveBudget = taskBudget - actionBudget, ResumeCount = resumeCount
                };
                // Recorded and persisted before the transfer starts, so an interrupted session can
                // still find and clean up the task.
                _pendingRequests[id] = _activeRequest;
                _tasks[id] = _activeRequest;
                PersistTasks();
                // Captured so the progress filter can recognize callbacks from this operation.
                var operation = _operation;
                outcome = await _downloader.DownloadAsync(
                    _activeRequest,
                    new Progress<ResumableDownloadProgress>(p =>
                    {
                        // A late callback from a timed-out, cancelled, paused or replaced operation
                        // must not rewrite the active controls or statuses.
                        if (!_disposed && _busy && ReferenceEquals(operation, _operation))
                        { _view.SetProgress(p.BytesReceived, p.ExpectedBytes); _view.SetStatus(p.ChineseStage); }
                    }),
                    cancellationToken: _operation.Token);
                // Moves to another source only after a retryable failure that left no partial
                // state, with time left and no cancellation.
                if (_downloader.InspectPartialState(_activeRequest) is not null ||
                    outcome.Result != ResumableDownloadResult.RetryableFailure || _operation.IsCancellationRequested || elapsed.Elapsed >= actionBudget) break;
                // A failed source leaves nothing to resume; a resumed task never switches to
                // another source.
                _pendingRequests.Remove(id);
                if (resuming) break;
                _view.SetStatus("当前来源未完成，按签名目录尝试同一发行物的备用来源。");
            }
            // A Cancel during the transfer deletes the partial file only after the loop has ended.
            if (_cancelDelete && _activeRequest is not null)
                outcome = await _downloader.CancelAndDeletePartialAsync(_activeRequest);
            // When no source ran because the budget was spent or the token was already cancelled,
            // a retryable outcome is created so the row still updates.
            outcome ??= new ResumableDownloadOutcome(
                ResumableDownloadResult.RetryableFailure, "本次下载窗口已结束；可以按剩余累计预算继续，或取消清理。",
                null, 0, false, null);
            var success = outcome.Result is ResumableDownloadResult.Success or ResumableDownloadResult.ResumedSuccess;
            if (success && outcome.FinalPath is not null) _completed[id] = outcome.FinalPath;
            var inspection = _activeRequest is null ? null : _downloader.InspectPartialState(_activeRequest);
            // Success or cancellation clears the pending entry; any other result keeps the active
            // request for Resume or Cancel.
            if (success || outcome.Result == ResumableDownloadResult.Cancelled) _pendingRequests.Remove(id);
            else if (_activeRequest is not null) _pendingRequests[id] = _activeRequest;
            // Only cancellation drops the task identity. After success the task stays, so a later
            // restore checks the completed file again.
            if (outcome.Result == ResumableDownloadResult.Cancelled) _tasks.Remove(id);
            PersistTasks();
            _rows[id] = _rows[id] with
            {
                DownloadState = outcome.ChineseMessage, CanDownload = !success && !_pendingRequests.ContainsKey(id),
                CanPause = false,
                CanResume = !success && (inspection is null || inspection.Result == ResumableDownloadResult.Incomplete)
                    && (taskBudget > elapsed.Elapsed && resumeCount < 3)
                    && _catalog!.ExpiresAtUtc > DateTimeOffset.UtcNow,
                CanCancelDelete = _pendingRequests.ContainsKey(id), IsCachedPackageVerified = success,
                InstallVerificationState = "下载结果不能证明已安装"
            };
            _view.SetRows(_rows.Values);
            _view.SetStatus(outcome.ChineseMessage);
        }
        finally
        {
            // The media watcher is stopped and awaited before End, so it cannot cancel a later
            // operation.
            watch.Cancel(); await mediaWatch;
            try
            {
                // Deduct the elapsed active time, capped by this action's budget; a pause or
                // exit never refunds it. Timeout and cancellation consume it as well.
                if (_tasks.TryGetValue(id, out var task))
                {
                    // Consumed time is capped at the action budget. For example, a 12 h task
                    // paused after 30 minutes of a 4 h action keeps 11.5 h.
                    var consumed = elapsed.Elapsed < actionBudget ? elapsed.Elapsed : actionBudget;
                    task = task with { RemainingActiveBudget = taskBudget - consumed };
                    _tasks[id] = task;
                    // The pending copy is updated too, so a resume in this session sees the
                    // reduced budget.
                    if (_pendingRequests.ContainsKey(id)) _pendingRequests[id] = task;
                    PersistTasks();
                }
            }
            finally
            {
                // End runs in an inner finally, so busy state is cleared even if persisting
                // throws.
                End();
            }
        }
    }

    private async Task WatchMedia(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Polls once per second. Cancelling the stop token makes Delay throw
                // OperationCanceledException, which ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(1), stop);
                // Loss of media cancels the operation like a Pause, so the partial file is kept
                // unless a Cancel had already set _cancelDelete.
                if (!await MediaAllowed()) { _operation?.Cancel(); return; }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CancelPartial(string id)
    {
        if (_downloader is null) { _view.SetStatus("没有可信任务下载器，未删除任何文件。"); return; }
        // Only pending tasks, including restored ones, can have their partial files deleted.
        if (!_pendingRequests.TryGetValue(id, out var pending)) { _view.SetStatus("本会话没有这个软件的待清理下载；未删除任何文件。"); return; }
        var outcome = await _downloader.CancelAndDeletePartialAsync(pending);
        // The task is dropped only on a Cancelled outcome; any other result leaves all state as it
        // is and just shows the message.
        if (outcome.Result == ResumableDownloadResult.Cancelled)
        {
            _pendingRequests.Remove(id); _tasks.Remove(id); PersistTasks();
            // The row becomes downloadable again only with an unexpired catalog and a compatible
            // Windows version.
            _rows[id] = _rows[id] with { DownloadState = outcome.ChineseMessage, CanResume = false, CanCancelDelete = false, CanDownload = _catalog?.ExpiresAtUtc > DateTimeOffset.UtcNow && _releases.TryGetValue(id, out var r) && r.IsCompatibleWithWindows(_services.WindowsVersion()) };
            _view.SetRows(_rows.Values); _view.SetStatus(outcome.ChineseMessage);
        }
        else _view.SetStatus(outcome.ChineseMessage);
    }

    private async Task OpenInstaller(string id)
    {
        EnsureCurrentRelease(id);
        // Returns silently when no verified complete file is recorded for this id.
        if (!_completed.TryGetValue(id, out var path)) return;
        var release = _releases[id];
        if (string.IsNullOrWhiteSpace(release.ExpectedSignerSubject)) { _view.SetStatus("没有冻结的原厂签名主体，不能自动打开安装包。ZIP 等包需单独的安装流程。"); return; }
        // After the user confirms, media is checked again because the dialog may have been open
        // for some time.
        if (!_services.ConfirmOpenInstaller()) return;
        if (!await MediaAllowed()) return;
        // Passes the expected size, hash and signer subject along with the file's own directory.
        var opened = _services.Installer.Open(new(path, release.SizeBytes, release.Sha256, release.ExpectedSignerSubject, true, true, Path.GetDirectoryName(path)!));
        // Records only whether the installer opened; the installation result is never inferred.
        _rows[id] = _rows[id] with { InstallVerificationState = opened.Opened ? "已打开安装程序；安装结果尚未验证" : "安装程序未打开" };
        _view.SetRows(_rows.Values); _view.SetStatus(opened.ChineseMessage);
    }

    /// <summary>
    /// Each operation gets a fresh token source, which End disposes.
    /// </summary>
    private void Begin(string? id) { _busy = true; _activeId = id; _operation = new(); _view.SetBusy(true); }

    private void End()
    {
        _busy = false; _activeId = null; _operation?.Dispose(); _operation = null;
        // The view is not touched after disposal.
        if (!_disposed) _view.SetBusy(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _view.Loaded -= OnLoaded;
        _view.ActionRequested -= OnAction;
        // Cancels any running operation; its End disposes the token source.
        _operation?.Cancel();
        // The HttpClient taken from the services is disposed here, so it must not be used after
        // disposal.
        _http.Dispose();
    }
}
