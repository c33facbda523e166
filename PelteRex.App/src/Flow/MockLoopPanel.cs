/*
 * Builds a disposable offline mock setup under the "mock-loop" folder of the given paths root, and
 * passes every wizard step through to it. EnsureReady must run first. It checks the transaction
 * journal and stops if any transaction is still open. Otherwise it creates the fixture target, a
 * transaction engine that shares that journal store, and a wizard bound to both. Until that
 * succeeds, each wizard call, State and Snapshot return a read-only not-ready state, and the
 * config hash is "ABSENT". Snapshot combines the current wizard state with the target path and the
 * config hash.
 */
using PelteRex.Core.Flow;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;
using PelteRex.Fixtures;
using PelteRex.Platform.Windows;

namespace PelteRex.App.Flow;

/// <summary>
/// 离线 Mock 闭环面板控制器（可丢弃目录 + 假 Key + 夹具适配器 + 确定性判据）。
/// 负责把启动恢复入口已判定安全的交易日志、真实分区化事务引擎、应用层 Key-only 向导与
/// 夹具可丢弃目录接成可反复重复的离线 Mock 循环；不联网，绝不触碰真实 Agent 目录、真实
/// 凭据或真实介质，除夹具生成的临时私有目录外不产出任何磁盘副作用。
/// 这是对已闭环的组件集成（FixtureTarget + 向导 + 引擎）的一层应用层接线。
/// </summary>
public sealed class MockLoopPanel
{
    /// <summary>离线 Mock 模式恒显示的不可据此现场审核的醒目提示。</summary>
    public const string ModeLabel =
        "离线 Mock 模式：仅可丢弃目录 + 假 Key + 夹具适配器；不接触真实 Agent、真实凭据或真实介质。";

    private readonly PelteRexPaths _paths;
    private readonly string _root;

    private OfflineMockTarget? _target;
    private ConfigTransactionEngine? _engine;
    private ConfigWizard? _wizard;

    /// <summary>
    /// 创建离线 Mock 面板。<paramref name="paths"/> 提供运行期状态日志目录（启动恢复入口
    /// 已判定安全的日志目录）。
    /// </summary>
    public MockLoopPanel(PelteRexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
        // The root is fixed at construction, so it is known before any target exists; for a Root
        // of C:\x it becomes C:\x\mock-loop.
        _root = Path.Combine(paths.Root, "mock-loop");
    }

    /// <summary>可丢弃目标根目录（面板可见、可复制）。</summary>
    public string TargetRoot => _root;

    /// <summary>可丢弃配置文件绝对路径。</summary>
    public string? ConfigPath => _target?.ConfigPath;

    /// <summary>是否已初始化目标与向导。</summary>
    public bool Ready => _wizard is not null;

    /// <summary>
    /// 确保可丢弃目标与真实向导组件就绪：仅当罕见地发现"仍有未完成事务"时不初始化、
    /// 保持只读（由启动恢复入口统一处理）；否则创建可丢弃目标、初始化引擎与向导。
    /// 日志目录不安全 / 不可读时失败安全：保持只读、未初始化目标。
    /// </summary>
    public string EnsureReady()
    {
        // Calling this again after success returns the existing path and builds nothing new.
        if (_wizard is not null)
        {
            // The null-forgiving operator holds because the target is always assigned before the
            // wizard.
            return "已就绪：" + _target!.ConfigPath;
        }

        // This same store instance is later passed to the engine, so the check and the engine read
        // one journal directory.
        FileTransactionJournalStore journalStore = new(_paths.JournalDirectory);
        // Only IOException and UnauthorizedAccessException are caught here; any other exception
        // from LoadAll propagates to the caller.
        try
        {
            // 启动恢复入口已处理精确匹配；本层仅用作保险：仍有未完成事务则失败安全，保持只读。
            if (journalStore.LoadAll().Any(record => ConfigTransactionEngine.IsOpen(record.Phase)))
            {
                // The fields stay null, so Ready stays false and a later call repeats the whole
                // check.
                return "存在未完成事务：先从启动恢复入口处理；未初始化目标。";
            }
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            return "日志不可确认：保持只读，未初始化或覆盖目标。";
        }

        // The target is created only after the journal check passes, so a failed check leaves the
        // disposable directory untouched.
        _target = OfflineMockTarget.Create(_root, WindowsPhysicalPathGuard.Instance);
        RecoveryMaterialStore backups = new(
            RealFileOperations.Instance,
            _paths.BackupsDirectory,
            new WindowsCloudSyncDetector());
        // The engine gets a null logger. Its allowed-adapter set holds only the fixture adapter's
        // id, compared ordinally.
        _engine = new ConfigTransactionEngine(
            journalStore,
            RealFileOperations.Instance,
            backups,
            new OfflineMockTarget.OfflineMockPermissionGuard(_target.Root),
            PelteRex.Core.Diagnostics.ChineseLog.CreateNull(),
            WindowsPhysicalPathGuard.Instance,
            _target.Root,
            new OfflineFixtureWriteOwnership(_target.Root),
            new HashSet<string>(StringComparer.Ordinal) { _target.Adapter.Binding.AdapterId });
        // The wizard uses the target's planned writes as its write planner and runs with mockMode
        // set.
        _wizard = new ConfigWizard(
            _target.Adapter,
            "离线夹具目标（可丢弃目录）",
            _target.Identity,
            _engine,
            mockMode: true,
            writePlanner: _target.PlannedWrites);
        return "已创建可丢弃目标：" + _target.ConfigPath;
    }

    /// <summary>当前向导状态（未初始化时返回失败安全的只读默认态）。</summary>
    public WizardState State => _wizard?.State ?? NotReady();

    /// <summary>向导：选择离线夹具目标。</summary>
    public WizardState SelectTarget() => Run(wizard => wizard.SelectTarget());

    /// <summary>向导：导入假 Key。</summary>
    public WizardState ImportKey(string keyText, bool userConfirmed) =>
        Run(wizard => wizard.ImportKey(keyText, userConfirmed));

    /// <summary>向导：生成应用前预览。</summary>
    public WizardState Preview() => Run(wizard => wizard.RequestPreview());

    /// <summary>向导：用户明确确认后真实应用（经分区化事务引擎）。</summary>
    public WizardState Apply(bool userConfirmed) =>
        Run(wizard => wizard.ConfirmAndApply(userConfirmed));

    /// <summary>向导：用户发起的回滚。</summary>
    public WizardState Restore(bool userConfirmed)
    {
        // This runs before the wizard restore; when no target exists it is skipped and Run returns
        // the not-ready state.
        _target?.EnsureWriteAllowed();
        return Run(wizard => wizard.Restore(userConfirmed));
    }

    /// <summary>向导：取消。</summary>
    public WizardState Cancel() => Run(wizard => wizard.Cancel());

    /// <summary>可丢弃配置文件的只读文本（Mock 可见范围内的工具证据，用于可记录事实面）。</summary>
    public string ReadConfig() => _target?.ReadConfig() ?? string.Empty;

    /// <summary>可丢弃配置文件 SHA-256（目标缺失时为 "ABSENT"）。</summary>
    public string ConfigSha256()
    {
        // A fixed sentinel replaces a hash when no target has been created, so the snapshot field
        // is never null.
        return _target is null ? "ABSENT" : OfflineMockTarget.Sha256OfFile(_target.ConfigPath);
    }

    /// <summary>
    /// 抓取面板可记录快照（状态、目标、SHA-256、阻断项、事务编号、上次结果码）；
    /// 可写入 PoC 自检日志事实面，供灰度试点记录复用。
    /// </summary>
    public MockLoopSnapshot Snapshot(string note)
    {
        // State is read once so every snapshot field comes from the same state object.
        WizardState state = State;
        return new MockLoopSnapshot(
            ModeLabel,
            TargetRoot,
            ConfigPath,
            ConfigSha256(),
            state.Step.ToString(),
            state.Heading,
            state.BlockedReasons,
            state.TransactionId,
            state.LastOutcome?.ToString(),
            state.LastMessage,
            note);
    }

    private WizardState Run(Func<ConfigWizard, WizardState> action)
    {
        // Every wizard action goes through here, so calls made before EnsureReady succeeds get the
        // not-ready state instead of failing.
        return _wizard is null ? NotReady() : action(_wizard);
    }

    /// <summary>未初始化时的失败安全默认态：只读、不可确认高风险动作。</summary>
    private static WizardState NotReady()
    {
        // A new Idle state is built on every call, with mock mode on, no transaction or outcome,
        // and all five trailing flags false.
        return new WizardState(
            WizardStep.Idle,
            "离线 Mock 模式尚未初始化",
            "先点击「初始化离线 Mock 目标」，再按顺序导入、预览、确认、应用。",
            new[] { "点击初始化按钮。" },
            new[] { "尚未创建可丢弃目标。" },
            MockMode: true,
            ModeLabel: ModeLabel,
            null,
            null,
            null,
            "未初始化。",
            false,
            false,
            false,
            false,
            false);
    }
}

/// <summary>
/// 面板可记录只读快照（值对象）：供 PoC 自检日志事实面与离线 Mock 记录复用，不含任何写能力。
/// </summary>
public sealed record MockLoopSnapshot(
    string ModeLabel,
    string TargetRoot,
    string? ConfigPath,
    string ConfigSha256,
    string Step,
    string Heading,
    IReadOnlyList<string> BlockedReasons,
    string? TransactionId,
    string? LastOutcome,
    string LastMessage,
    string Note);
