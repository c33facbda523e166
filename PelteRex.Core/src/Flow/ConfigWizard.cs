/*
 * Runs a configuration wizard that moves through gate checks, target resolution, key import,
 * masked preview, confirmed apply, restore and cancel, with each step returning a WizardState that
 * BuildState also stores in State. The adapter resolves targets and builds the preview, the
 * injected write planner turns the preview and key into file writes, and the transaction engine
 * applies and restores them. Key, preview, transaction id and the committed and recovery flags are
 * shared across calls. The Can* flags in each state enable only the next step (import after
 * target, preview after import, apply after preview). Once a write is committed or needs recovery,
 * the forward steps fall through to Cancel, which refuses and points to Restore.
 */
using PelteRex.Core.Config;
using PelteRex.Core.Media;
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Flow;

/// <summary>
/// Configuration wizard state machine: target selection, key import, masked preview, confirmed apply,
/// restore and cancel. It is deliberately UI-agnostic so it can only be changed by its own rules and
/// never by ad-hoc code paths in a view.
/// </summary>
public sealed class ConfigWizard
{
    private readonly INativeConfigAdapter _adapter;
    private readonly ConfigTransactionEngine? _engine;
    private readonly MediaIdentityResult _identity;
    private readonly Func<MediaIdentityResult>? _identityRecheck;
    /// <summary>
    /// Seeded from the constructor identity and latched to true by CurrentIdentity whenever a
    /// recheck reports authorized media; nothing here sets it back to false. It feeds the startup
    /// scan after apply and the recovery authorization decision.
    /// </summary>
    private bool _liveConfirmedOriginal;
    /// <summary>
    /// Set after an apply whose outcome is a partial conflict or recovery-required, or whose
    /// transaction still shows up in the startup scan. Only a successful Restore clears it, and
    /// while it is set every forward step returns Cancel's refusal.
    /// </summary>
    private bool _recoveryRequired;
    /// <summary>
    /// Maps the stored preview and key to concrete file writes. When it is null, ConfirmAndApply
    /// blocks before the engine is called.
    /// </summary>
    private readonly Func<ConfigPreview, SecretValue, IReadOnlyList<PlannedFileWrite>>? _writePlanner;
    private readonly bool _mockMode;
    private readonly string _displayName;
    /// <summary>
    /// Holds the imported key. The previous value is disposed when ImportKey replaces it and when
    /// Cancel clears it.
    /// </summary>
    private SecretValue? _secret;
    private ConfigPreview? _preview;
    private string? _transactionId;
    private ApplyOutcomeKind? _lastOutcome;
    /// <summary>
    /// True only after the engine reports the config as written. A successful Restore clears it.
    /// </summary>
    private bool _committed;
    private string _lastMessage = string.Empty;

    public ConfigWizard(
        INativeConfigAdapter adapter,
        string displayName,
        MediaIdentityResult mediaIdentity,
        ConfigTransactionEngine? engine,
        bool mockMode,
        Func<ConfigPreview, SecretValue, IReadOnlyList<PlannedFileWrite>>? writePlanner = null,
        Func<MediaIdentityResult>? identityRecheck = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(mediaIdentity);
        ArgumentNullException.ThrowIfNull(displayName);
        _adapter = adapter;
        _displayName = displayName;
        _identity = mediaIdentity;
        _identityRecheck = identityRecheck;
        _liveConfirmedOriginal = mediaIdentity.IsAuthorizedMedia;
        _engine = engine;
        _mockMode = mockMode;
        _writePlanner = writePlanner;
        // Every field GateReasons reads is assigned above, so State is non-null from construction.
        // In production mode this call already invokes the identity recheck through
        // CurrentIdentity.
        State = BuildState(
            WizardStep.Idle,
            "准备配置",
            "目标：" + _displayName + "。" + ModeLabel,
            ["先选择目标 Agent 的配置位置。"],
            GateReasons(),
            string.Empty);
    }

    public WizardState State { get; private set; }

    public string ModeLabel => _mockMode
        ? "离线 Mock 模式：只使用可丢弃目录、假 Key 与夹具适配器，不接触任何真实 Agent、真实凭据或真实介质。"
        : "生产模式：需要真实授权介质与已冻结适配器，未满足前不得写入。";

    public ConfigPreview? Preview => _preview;

    public string? TransactionId => _transactionId;

    /// <summary>
    /// Fail-closed gate: in Mock mode only fixture identities and only unfrozen adapters are allowed;
    /// in production a live identity recheck, a non-fixture identity, a frozen adapter, the restricted
    /// action gate and a transaction engine are all required before any write.
    /// </summary>
    public IReadOnlyList<string> GateReasons()
    {
        // An empty list means the gate passes. Every caller blocks on any entry.
        var reasons = new List<string>();
        if (_mockMode)
        {
            if (_adapter.Binding.AllowsRealWrite)
                reasons.Add("Mock 模式不得使用已冻结适配器：那会写入真实目标。");
            if (!IsFixtureIdentity(_identity))
                reasons.Add("Mock 模式必须使用明确标记的夹具授权身份。");
        }
        else
        {
            // A missing recheck only adds a reason here. Below, CurrentIdentity then substitutes
            // an Ambiguous "NOT_RECHECKED" identity for the restricted action gate to judge.
            if (_identityRecheck is null)
                reasons.Add("缺少当前介质身份复核：保持只读。");
            if (IsFixtureIdentity(_identity))
                reasons.Add("夹具/模拟授权身份不能用于真实 Agent 目标。");
            if (!_adapter.Binding.AllowsRealWrite)
                reasons.Add("适配器证据未冻结：不得对真实 Agent 写入原生配置。");
            // Decides on a fresh identity rather than the constructor snapshot, so a recheck that
            // now fails blocks writes even if the medium was authorized earlier.
            var live = RestrictedActionGate.DecideForNewActions(CurrentIdentity());
            if (!live.Allowed)
                reasons.Add(live.ReasonCode + "：" + live.ChineseMessage);
            if (_engine is null)
                reasons.Add("缺少事务引擎：不能执行真实写入。");
        }
        return reasons;
    }

    /// <summary>
    /// Case-insensitive substring match on the evidence text, so evidence such as "usb-Fixture-01"
    /// counts as a fixture identity.
    /// </summary>
    public static bool IsFixtureIdentity(MediaIdentityResult identity)
        => identity.Evidence.Contains("FIXTURE", StringComparison.OrdinalIgnoreCase);

    public WizardState SelectTarget()
    {
        if (_committed || _recoveryRequired)
            return Cancel();
        var gate = GateReasons();
        if (gate.Count > 0)
            return Block(WizardStep.Blocked, "当前模式不可继续", "写入前置条件不满足，已保持只读。", gate, "门禁未通过。");

        // Blocks synchronously on the async adapter call with no cancellation.
        var targets = _adapter.ResolveTargetsAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (targets.Count == 0)
            return Block(WizardStep.Blocked, "没有可写入的目标", "适配器没有解析出任何原生配置路径。", ["目标列表为空。"], "未找到目标文件。");

        // A baseline hash is cut to at most 16 characters plus "…". A 64-character digest shows
        // its first 16, a 10-character value shows all 10, and a null baseline shows ABSENT.
        var lines = targets.Select(target => $"{(target.ExistedBefore ? "已存在" : "不存在（将新建）")}：{target.Path}（{target.Scope}，基线 {(target.BaselineSha256 is null ? "ABSENT" : target.BaselineSha256[..Math.Min(16, target.BaselineSha256.Length)] + "…")}）");
        return BuildState(
            WizardStep.TargetSelected,
            "已选择目标",
            $"目标：{_displayName}。共 {targets.Count} 个原生配置文件。",
            lines.Concat(["下一步：粘贴用户自己的 Key（只会显示掩码）。"]).ToArray(),
            [],
            "已解析目标文件，尚未写入任何字节。");
    }

    public WizardState ImportKey(string keyText, bool userConfirmed)
    {
        if (_committed || _recoveryRequired)
            return Cancel();
        if (!userConfirmed)
            return Block(WizardStep.Blocked, "未确认导入", "必须先由用户本人确认要导入自己输入的 Key。", ["缺少用户显式确认。"], "导入被拒绝。");
        if (string.IsNullOrWhiteSpace(keyText))
            return Block(WizardStep.Blocked, "未输入 Key", "Key 只能由用户主动输入或明确授权导入；PelteRex 不扫描浏览器或其他项目凭据。", ["输入为空。"], "导入被拒绝。");

        // Disposes the earlier key before replacing it, and the old preview is dropped because it
        // was built from that key.
        _secret?.Dispose();
        // Trims surrounding whitespace, so "  abc\n" is stored as "abc".
        _secret = SecretValue.FromString(keyText.Trim(), "用户输入的 Key");
        _preview = null;
        return BuildState(
            WizardStep.DraftReady,
            "已导入 Key（仅掩码）",
            "Key 掩码：" + _secret.MaskedForPreview() + "。明文只在本次写入过程中使用，不进入日志、差异预览、报告或导出。",
            ["下一步：生成脱敏预览并逐字段核对。"],
            [],
            "Key 已按掩码方式读入内存。");
    }

    public WizardState RequestPreview()
    {
        if (_committed || _recoveryRequired)
            return Cancel();
        // Clears the preview before any check, so every blocked path leaves no stale preview for
        // ConfirmAndApply to use.
        _preview = null;
        if (_secret is null)
            return Block(WizardStep.Blocked, "还没有 Key", "先导入用户自己输入的 Key，再生成预览。", ["未导入 Key。"], "预览被拒绝。");

        // Sends an empty field dictionary with only the key. The profile and source labels depend
        // on mock versus production mode.
        var draft = new ConfigDraft(
            _displayName,
            _adapter.Binding.AdapterId,
            _mockMode ? "mock-default" : "user-declared",
            _mockMode ? "mock" : "user-declared",
            new Dictionary<string, string>(StringComparer.Ordinal),
            _secret);
        var preview = _adapter.PreviewAsync(draft, CancellationToken.None).GetAwaiter().GetResult();
        // The leak scan runs before the adapter's own Blocked flag is read, so a preview that
        // leaks is reported as a leak even if the adapter also blocked it.
        var leaks = ScanPreviewForLeaks(preview, _secret);
        if (leaks.Count > 0)
        {
            return Block(
                WizardStep.Blocked,
                "预览中发现未脱敏秘密",
                "为了不泄漏 Key，已阻断本次流程：预览内容违反了「秘密只给掩码」的约定。",
                leaks.Select(hit => $"疑似泄漏（{hit.Form}）：{hit.MaskedSnippet}").ToArray(),
                "预览被安全阻断。");
        }
        if (preview.Blocked)
        {
            return Block(WizardStep.Blocked, "预览不可应用", preview.ChineseSummary, [preview.BlockReason], "预览被适配器阻断。");
        }

        // Stored only when the preview is both leak-free and not blocked.
        _preview = preview;
        // Shows only masked before and after values. Secret fields get a prefix marker.
        var changeLines = preview.Changes.Select(change => $"{(change.IsSecret ? "（秘密）" : string.Empty)}{change.FieldPath}：{change.BeforeMasked} → {change.AfterMasked}");
        var body = preview.Warnings.Count == 0
            ? preview.ChineseSummary
            : preview.ChineseSummary + "\n警告：" + string.Join("；", preview.Warnings);
        return BuildState(
            WizardStep.PreviewReady,
            "脱敏预览已生成",
            body,
            changeLines.Concat(["下一步：明确确认后才会写入。"]).ToArray(),
            [],
            "预览已生成，仍未写入。");
    }

    public WizardState ConfirmAndApply(bool userConfirmed)
    {
        if (_committed || _recoveryRequired)
            return Cancel();
        // Runs the gate again at apply time instead of trusting the earlier SelectTarget result,
        // which re-invokes the identity recheck.
        var reasons = GateReasons();
        if (reasons.Count > 0)
            return Block(WizardStep.Blocked, "当前身份不可写入", "当前介质复核未通过，保持只读。", reasons, "写入被拒绝。");
        if (!userConfirmed)
            return Block(WizardStep.Blocked, "未确认写入", "必须由用户显式确认后才会写入；当前目标未被改动。", ["缺少用户显式确认。"], "写入被拒绝。");
        if (_preview is null || _secret is null)
            return Block(WizardStep.Blocked, "还没有预览", "先完成脱敏预览，再确认写入。", ["未生成预览或未导入 Key。"], "写入被拒绝。");
        if (_engine is null || _writePlanner is null)
            return Block(WizardStep.Blocked, "缺少写入执行器", "当前运行没有可用的写入执行器：保持只读。", ["未注入事务引擎或写入计划器。"], "写入被拒绝。");

        var writes = _writePlanner(_preview, _secret);
        if (writes.Count == 0)
            return Block(WizardStep.Blocked, "没有可写入的内容", "写入计划为空：保持只读。", ["计划写入文件数为 0。"], "写入被拒绝。");

        // Passes a current identity snapshot plus CurrentIdentity itself as a delegate, so the
        // engine can recheck the identity again during the write.
        var request = new ConfigApplyRequest(
            _preview.EntryId,
            _preview.AdapterId,
            writes,
            CurrentIdentity(),
            ContainsSecret: true,
            ChineseSummary: _preview.ChineseSummary,
            Validator: null,
            IdentityRecheck: CurrentIdentity);
        var result = _engine.Apply(request);
        // Records the id, outcome and message before checking success, so Restore can work from a
        // failed apply's transaction too.
        _transactionId = result.TransactionId;
        _lastOutcome = result.Kind;
        _lastMessage = result.ChineseMessage;
        _recoveryRequired = result.Kind is ApplyOutcomeKind.PartialConflict or ApplyOutcomeKind.RecoveryRequired
                            || _engine.ScanOnStartup(CurrentIdentity(), _liveConfirmedOriginal).Any(item => item.TransactionId == result.TransactionId);
        // On failure, Block carries the recorded transaction id. With _recoveryRequired set,
        // CanRestore becomes true and Cancel refuses.
        if (!result.IsConfigWritten)
        {
            return Block(
                WizardStep.Blocked,
                "写入未完成",
                result.ChineseMessage,
                result.Files.Select(file => $"{file.Path}：{file.State}").ToArray(),
                result.ChineseMessage);
        }

        _committed = true;
        return BuildState(
            WizardStep.Applied,
            "已写入并读回校验",
            "事务 " + result.TransactionId + " 已提交。注意：这只代表配置已写入，不代表 Agent 已加载或服务可用。",
            ["下一步：打开目标 Agent 由用户自行确认；如需撤销，可执行恢复。"],
            [],
            result.ChineseMessage,
            result.TransactionId);
    }

    public WizardState Restore(bool userConfirmed)
    {
        // Does not require _committed. Any recorded transaction id, including one from a failed
        // apply, is enough to try a restore.
        if (!userConfirmed)
            return Block(WizardStep.Blocked, "未确认恢复", "恢复会改写目标文件，必须显式确认。", ["缺少用户显式确认。"], "恢复被拒绝。");
        if (_engine is null || _transactionId is null)
            return Block(WizardStep.Blocked, "没有可恢复的事务", "尚未成功写入，或缺少事务引擎：没有可恢复的内容。", ["没有已提交的事务。"], "恢复被拒绝。");

        // Passing true is valid because a recorded transaction id was checked above.
        var decision = RecoveryAuthorizationPolicy.Decide(
            CurrentIdentity(),
            hasOpenTransaction: true,
            liveSessionConfirmedOriginalMedia: _liveConfirmedOriginal);
        var result = _engine.Restore(_transactionId, decision);
        _lastOutcome = result.Kind;
        _lastMessage = result.ChineseMessage;
        // On failure the committed and recovery flags stay as they were, so Cancel keeps refusing.
        if (!result.IsConfigRestored)
        {
            return Block(
                WizardStep.Blocked,
                "恢复未完成",
                result.ChineseMessage,
                result.Files.Select(file => $"{file.Path}：{file.State}").ToArray(),
                result.ChineseMessage);
        }

        // Clears the flags and the preview but keeps the imported key and the transaction id.
        _committed = false;
        _recoveryRequired = false;
        _preview = null;
        return BuildState(
            WizardStep.Restored,
            "已恢复到基线",
            "事务 " + result.TransactionId + " 的受管目标已回到写入前状态。",
            ["可以重新导入 Key 再走一次流程，或关闭窗口。"],
            [],
            result.ChineseMessage,
            result.TransactionId);
    }

    public WizardState Cancel()
    {
        // Refuses while a write is committed or pending recovery. The step shown is Blocked for
        // pending recovery and Applied for a committed write.
        if (_committed || _recoveryRequired)
        {
            _lastMessage = _recoveryRequired
                ? "写入未完成且存在待恢复事务：取消不会撤销已改变的字节，请使用「恢复」。"
                : "已提交写入：取消被拒绝；请使用「恢复」把目标回到基线，或直接关闭窗口。";
            return BuildState(
                _recoveryRequired ? WizardStep.Blocked : WizardStep.Applied,
                _recoveryRequired ? "需要恢复，取消被拒绝" : "已写入，取消被拒绝",
                _recoveryRequired
                    ? "本次写入未完成，目标可能已有变更；普通取消不回滚字节，不关闭待恢复事务，也不删除恢复材料。"
                    : "本次写入已经提交，取消不会撤销它；目标文件仍保留本次写入的内容。要撤销请使用「恢复」，恢复后会读回核对。",
                ["使用「恢复」把受管目标回到写入前状态。", "或直接关闭窗口：已写入的内容会保留。"],
                ["已提交状态不允许普通取消，避免出现「未写入」的错误结论。"],
                _lastMessage,
                _transactionId);
        }
        // Drops the preview and disposes the key. The transaction id is kept in the state.
        _preview = null;
        _secret?.Dispose();
        _secret = null;
        return BuildState(
            WizardStep.Cancelled,
            "已取消",
            "本次配置流程已取消：目标文件未被改动。",
            ["可以重新选择目标或关闭窗口。"],
            [],
            "已取消，未写入。",
            _transactionId);
    }

    /// <summary>
    /// The key's plaintext is revealed only for this scan by the preview guard.
    /// </summary>
    private static IReadOnlyList<LeakHit> ScanPreviewForLeaks(ConfigPreview preview, SecretValue secret)
        => PreviewSecretGuard.Scan(preview, SecretValue.RevealForScanning([secret]));

    private MediaIdentityResult CurrentIdentity()
    {
        MediaIdentityResult current;
        // Uses the recheck result when the delegate exists and returns non-null. Otherwise mock
        // mode falls back to the constructor identity and production falls back to an Ambiguous
        // "NOT_RECHECKED" result. IO and access errors become Ambiguous "RECHECK_FAILED", and any
        // other exception propagates.
        try { current = _identityRecheck?.Invoke() ?? (_mockMode ? _identity : new MediaIdentityResult(MediaIdentityOutcome.Ambiguous, "NOT_RECHECKED", "当前介质身份尚未复核。", DateTimeOffset.Now.ToString("yyyy-MM-dd"))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { current = new MediaIdentityResult(MediaIdentityOutcome.Ambiguous, "RECHECK_FAILED", "当前介质复核失败，保持只读。", DateTimeOffset.Now.ToString("yyyy-MM-dd")); }
        // A latch: one authorized recheck keeps _liveConfirmedOriginal true for the rest of this
        // wizard.
        if (current.IsAuthorizedMedia) _liveConfirmedOriginal = true;
        return current;
    }

    /// <summary>
    /// Records the message and always includes the current transaction id, so blocked states can
    /// still offer Restore.
    /// </summary>
    private WizardState Block(WizardStep step, string heading, string body, IReadOnlyList<string> reasons, string message)
    {
        _lastMessage = message;
        return BuildState(step, heading, body, ["修好上面的原因后重试。"], reasons, message, _transactionId);
    }

    private WizardState BuildState(
        WizardStep step,
        string heading,
        string body,
        IReadOnlyList<string> nextSteps,
        IReadOnlyList<string> blockedReasons,
        string lastMessage,
        string? transactionId = null)
    {
        // CanRestore depends on the transaction id passed in, so states built without one, such as
        // SelectTarget's, report false. CanCancel is false while committed, pending recovery,
        // blocked or already cancelled.
        State = new WizardState(
            step,
            heading,
            body,
            nextSteps,
            blockedReasons,
            MockMode: _mockMode,
            ModeLabel: ModeLabel,
            TransactionId: transactionId,
            Preview: _preview,
            LastOutcome: _lastOutcome,
            LastMessage: lastMessage,
            CanImportKey: step == WizardStep.TargetSelected,
            CanPreview: step == WizardStep.DraftReady,
            CanApply: step == WizardStep.PreviewReady,
            CanRestore: (_committed || _recoveryRequired) && transactionId is not null,
            CanCancel: !(_committed || _recoveryRequired || step is WizardStep.Blocked or WizardStep.Cancelled));
        return State;
    }
}
