/*
 * Tracks a fixed set of release-validation stages, each held as one StageRecord that starts as
 * NotRun and is replaced whole on every write. A plan either has no product path (CreateDefault),
 * where every stage applies and each stage depends on all stages with a lower enum value, or one
 * bound path (CreateForPath), where applicability and a hand-written dependency graph follow the
 * path's mode and flags. Writes go through TryRecord for unbound plans, TryRecordBound for bound
 * plans, or TryRecordNotApplicable for waivable stages. The first two share Record, which requires
 * evidence and satisfied prerequisites before accepting Passed. Validate re-checks the whole plan,
 * because later writes can undo earlier prerequisites.
 */
namespace PelteRex.Core.Release;

/// <summary>记录单个阶段的结果。新建即为 NOT_RUN，从不默认通过。</summary>
public sealed record StageRecord(
    ValidationStage Stage,
    StageOutcome Outcome,
    string EvidenceReference,
    string Note,
    DateTimeOffset? RecordedAt)
{
    /// <summary>记录运行所属的产品路径。旧内部计划中可为空。</summary>
    public ProductValidationBinding? Binding { get; init; }

    /// <summary>绑定本次记录来源的证据类型，禁止测试夹具冒充真实验证。</summary>
    public PelteRex.Core.Status.EvidenceKind EvidenceKind { get; init; }
    /// <summary>
    /// Any value not listed, including NotRun and undefined enum values, falls through to the
    /// not-run text. Record uses this text when it names a blocking prerequisite.
    /// </summary>
    public string OutcomeText => Outcome switch
    {
        StageOutcome.Passed => "通过（有证据）",
        StageOutcome.Failed => "失败（如实记录）",
        StageOutcome.Blocked => "被阻断",
        StageOutcome.NotApplicable => "不适用（产品路径）",
        _ => "未运行"
    };
}

/// <summary>阶段计划。它维护验证阶段的顺序，但不宣称产品已发布。</summary>
public sealed class StagedValidationPlan
{
    /// <summary>
    /// The constructor fills one entry for every stage in Definitions. The indexer, Satisfied and
    /// Record look up keys directly, so a stage missing from Definitions throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ValidationStage, StageRecord> _records = new();

    private StagedValidationPlan(ProductValidationPath? path = null)
    {
        Path = path;
        foreach (var definition in Definitions)
        {
            // Stages that do not apply still start as NotRun rather than NotApplicable. They count
            // as satisfied only after TryRecordNotApplicable stores verified evidence.
            _records[definition.Stage] = new StageRecord(
                definition.Stage,
                StageOutcome.NotRun,
                string.Empty,
                IsApplicable(definition.Stage) ? string.Empty : "不适用尚待绑定证据核验。",
                null);
        }
    }

    /// <summary>本计划服务的明确产品路径。</summary>
    public ProductValidationPath? Path { get; }

    /// <summary>
    /// For example, an OfficialAccount path with AgentAlreadyInstalled set makes the download,
    /// config write, read-back, load and user-key stages inapplicable. AlphaEntryCheck is also
    /// inapplicable there, because CreateForPath rejects UsesAlpha outside NativeApiKey mode.
    /// </summary>
    public bool IsApplicable(ValidationStage stage) => Path is null || stage switch
    {
        ValidationStage.RealAgentDownload => !Path.AgentAlreadyInstalled,
        ValidationStage.NativeConfigWrite or ValidationStage.ConfigReadBack or ValidationStage.AgentLoad =>
            Path.Mode != ProductValidationMode.OfficialAccount,
        ValidationStage.UserEnteredKey => Path.Mode == ProductValidationMode.NativeApiKey,
        ValidationStage.AlphaEntryCheck => Path.UsesAlpha,
        _ => true
    };

    /// <summary>创建与绑定路径相同的独立计划，不混入其他路径证据。</summary>
    public static StagedValidationPlan CreateForPath(ProductValidationPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Guards against enum values cast from out-of-range integers.
        if (!Enum.IsDefined(path.Mode))
        {
            throw new ArgumentOutOfRangeException(nameof(path));
        }
        // Every binding field and the evidence reference must be non-blank, and fixture-only
        // evidence kinds are refused here. Other non-real kinds still pass this check; Validate
        // reports them later.
        if (path.Binding is null ||
            new[]
            {
                path.Binding.ProductId, path.Binding.Variant, path.Binding.Version,
                path.Binding.OperatingSystem, path.Binding.Architecture, path.BindingEvidenceReference
            }.Any(string.IsNullOrWhiteSpace) ||
            path.BindingEvidenceKind is PelteRex.Core.Status.EvidenceKind.None
                or PelteRex.Core.Status.EvidenceKind.UnitTest)
        {
            throw new ArgumentException("产品路径必须绑定具体产品、变体、版本、OS、架构及证据。", nameof(path));
        }
        if (path.Mode is not ProductValidationMode.NativeApiKey && path.UsesAlpha)
        {
            throw new ArgumentException("Alpha API 服务路径必须使用原生 Key 模式。", nameof(path));
        }
        // The prefix match is ordinal and case-sensitive, and the architecture must be one of
        // exactly three lowercase strings.
        if (!path.Binding.OperatingSystem.StartsWith("Windows", StringComparison.Ordinal) ||
            path.Binding.Architecture is not ("x64" or "arm64" or "x86"))
        {
            throw new ArgumentException("首版路径必须绑定具体 Windows 环境与受支持架构。", nameof(path));
        }
        return new StagedValidationPlan(path);
    }

    /// <summary>返回严格前置阶段。</summary>
    public IReadOnlyList<ValidationStage> Prerequisites(ValidationStage stage) =>
        Path is null ? Definitions.Where(item => item.Stage < stage).Select(item => item.Stage).ToArray()
        : stage switch
        {
            ValidationStage.RealAgentDownload => Array.Empty<ValidationStage>(),
            ValidationStage.RealAgentLaunch => [ValidationStage.RealAgentDownload],
            ValidationStage.AlphaEntryCheck => [ValidationStage.RealAgentLaunch],
            ValidationStage.UserEnteredKey => Path.UsesAlpha ? [ValidationStage.RealAgentLaunch, ValidationStage.AlphaEntryCheck] : [ValidationStage.RealAgentLaunch],
            ValidationStage.NativeConfigWrite => Path.Mode != ProductValidationMode.NativeApiKey
                ? [ValidationStage.RealAgentLaunch]
                : [ValidationStage.RealAgentLaunch, ValidationStage.UserEnteredKey],
            ValidationStage.ConfigReadBack => [ValidationStage.NativeConfigWrite],
            ValidationStage.AgentLoad => [ValidationStage.ConfigReadBack],
            ValidationStage.RealModelRequest => Path.Mode == ProductValidationMode.OfficialAccount
                ? [ValidationStage.RealAgentLaunch]
                : [ValidationStage.AgentLoad],
            ValidationStage.UsbRemoval => [ValidationStage.RealModelRequest],
            ValidationStage.IndependentRunAfterRemoval => [ValidationStage.UsbRemoval],
            ValidationStage.CopyDiskAndImage => [ValidationStage.IndependentRunAfterRemoval],
            ValidationStage.MainlandNoVpn => [ValidationStage.CopyDiskAndImage],
            _ => throw new ArgumentOutOfRangeException(nameof(stage))
        };

    /// <summary>
    /// A Passed outcome counts without checking its binding or evidence kind; Validate performs
    /// that check separately. An inapplicable stage counts only when its NotApplicable record
    /// passes every check in VerifiedNotApplicable.
    /// </summary>
    private bool Satisfied(ValidationStage stage) =>
        _records[stage].Outcome == StageOutcome.Passed ||
        (!IsApplicable(stage) && VerifiedNotApplicable(_records[stage]));

    /// <summary>
    /// On an unbound plan this method is never reached through Satisfied, because IsApplicable is
    /// always true when Path is null.
    /// </summary>
    private bool VerifiedNotApplicable(StageRecord record) =>
        record.Outcome == StageOutcome.NotApplicable &&
        Path?.Binding == record.Binding &&
        record.EvidenceKind == PelteRex.Core.Status.EvidenceKind.RealAuthorized &&
        !string.IsNullOrWhiteSpace(record.EvidenceReference) &&
        !string.IsNullOrWhiteSpace(record.Note);

    /// <summary>不适用必须在同一路径上有真实核验理由，且必要阶段禁止。</summary>
    public bool TryRecordNotApplicable(
        ValidationStage stage,
        ProductValidationBinding binding,
        string justification,
        string evidenceReference,
        PelteRex.Core.Status.EvidenceKind evidenceKind,
        out string chineseReason)
    {
        // The checks short-circuit, so Enum.IsDefined runs before IsApplicable. Mandatory stages
        // cannot be waived, and both the plan's own binding evidence and the waiver evidence must
        // be RealAuthorized.
        if (Path is null || !Enum.IsDefined(stage) || IsApplicable(stage) || binding != Path.Binding ||
            string.IsNullOrWhiteSpace(justification) || string.IsNullOrWhiteSpace(evidenceReference) ||
            evidenceKind != PelteRex.Core.Status.EvidenceKind.RealAuthorized ||
            Path.BindingEvidenceKind != PelteRex.Core.Status.EvidenceKind.RealAuthorized)
        {
            chineseReason = "不适用必须有同一产品路径的真实核验证据与理由，必要阶段不得豁免。";
            return false;
        }
        // The justification is stored as Note, which VerifiedNotApplicable later requires to be
        // non-blank.
        _records[stage] = new StageRecord(stage, StageOutcome.NotApplicable, evidenceReference, justification, DateTimeOffset.Now)
        {
            Binding = binding,
            EvidenceKind = evidenceKind
        };
        chineseReason = string.Empty;
        return true;
    }

    /// <summary>必须匹配产品路径，写入器验证通过不等于真实阶段完成。</summary>
    public bool TryRecordBound(
        ValidationStage stage,
        StageOutcome outcome,
        ProductValidationBinding binding,
        string evidenceReference,
        PelteRex.Core.Status.EvidenceKind evidenceKind,
        string note,
        out string chineseReason)
    {
        // Only the binding and evidence kind are checked here. Stage validity, applicability and
        // ordering are left to Record.
        if (Path is null || binding != Path.Binding ||
            evidenceKind is PelteRex.Core.Status.EvidenceKind.None or PelteRex.Core.Status.EvidenceKind.UnitTest)
        {
            chineseReason = "阶段证据与计划的产品/变体/版本/OS/架构不匹配。";
            return false;
        }
        return Record(stage, outcome, evidenceReference, note, binding, evidenceKind, out chineseReason);
    }

    /// <summary>
    /// Builds an unbound plan whose stages can be written only through TryRecord.
    /// </summary>
    public static StagedValidationPlan CreateDefault() => new();

    /// <summary>
    /// Builds a fresh array sorted by enum value on each call, independent of the order of the
    /// Definitions list.
    /// </summary>
    public IReadOnlyList<StageRecord> Stages =>
        [.. Definitions.OrderBy(definition => definition.Stage).Select(definition => _records[definition.Stage])];

    public StageRecord this[ValidationStage stage] => _records[stage];

    /// <summary>
    /// First throws InvalidOperationException for a stage that has no definition.
    /// </summary>
    public static StageDefinition Describe(ValidationStage stage) =>
        Definitions.First(definition => definition.Stage == stage);

    /// <summary>显式拒绝跳阶段别名，禁止用本方法宣称产品路径验证。</summary>
    public bool TryRecord(
        ValidationStage stage,
        StageOutcome outcome,
        string evidenceReference,
        string note,
        out string chineseReason)
    {
        if (Path is not null)
        {
            chineseReason = "产品路径阶段必须使用绑定证据入口，不能复用未绑定的结果。";
            return false;
        }
        // Unbound records carry no binding and EvidenceKind.None.
        return Record(stage, outcome, evidenceReference, note, null, PelteRex.Core.Status.EvidenceKind.None, out chineseReason);
    }

    private bool Record(
        ValidationStage stage,
        StageOutcome outcome,
        string evidenceReference,
        string note,
        ProductValidationBinding? binding,
        PelteRex.Core.Status.EvidenceKind evidenceKind,
        out string chineseReason)
    {
        // Null is rejected, but an empty reference is accepted for any outcome other than Passed.
        ArgumentNullException.ThrowIfNull(evidenceReference);
        // Failed, Blocked and NotRun outcomes pass with no evidence or ordering checks, so a stage
        // can be reset or marked as failed at any time.
        if (!Enum.IsDefined(stage) || !Enum.IsDefined(outcome) || !IsApplicable(stage) ||
            outcome == StageOutcome.NotApplicable)
        {
            chineseReason = "阶段适用性由固定产品路径决定，不能以不适用替代必要验证。";
            return false;
        }

        if (outcome == StageOutcome.Passed)
        {
            if (string.IsNullOrWhiteSpace(evidenceReference))
            {
                chineseReason = "标记为通过必须提供证据引用：未运行或未验证的阶段不得写成通过。";
                return false;
            }

            // Reports only the first unsatisfied prerequisite, in list order. For example, on a
            // NativeApiKey path with Alpha, passing UserEnteredKey while RealAgentLaunch is NotRun
            // names the launch stage, even if AlphaEntryCheck is also unsatisfied.
            var blocker = Prerequisites(stage).Select(item => _records[item]).FirstOrDefault(record => !Satisfied(record.Stage));
            if (blocker is not null)
            {
                chineseReason =
                    $"必须严格按顺序：前置阶段「{Describe(blocker.Stage).Title}」当前为 {blocker.OutcomeText}，不能先通过本阶段。";
                return false;
            }
        }

        // Replaces the previous record entirely, using local time for the timestamp.
        _records[stage] = new StageRecord(stage, outcome, evidenceReference, note, DateTimeOffset.Now)
        {
            Binding = binding,
            EvidenceKind = evidenceKind
        };
        chineseReason = string.Empty;
        return true;
    }

    /// <summary>校验记录：通过必须有证据且依赖全部通过，失败/被阻断也允许如实记录。</summary>
    public IReadOnlyList<string> Validate()
    {
        // Returns human-readable problems. An empty list means no issues were found; it does not
        // mean every stage has passed.
        var issues = new List<string>();
        foreach (var record in Stages)
        {
            if (record.Outcome == StageOutcome.Passed && string.IsNullOrWhiteSpace(record.EvidenceReference))
            {
                issues.Add($"{Describe(record.Stage).Title}：标记为通过但没有证据引用。");
            }
        }

        // Needed because a prerequisite can be overwritten with Failed or NotRun after a dependent
        // stage has already been recorded as Passed.
        foreach (var record in Stages.Where(record => record.Outcome == StageOutcome.Passed))
        {
            if (Prerequisites(record.Stage).Any(stage => !Satisfied(stage)))
            {
                issues.Add($"{Describe(record.Stage).Title}：必要依赖未通过或不适用证据未核验。");
            }
            // Passed records on a bound plan must carry the plan's binding and RealAuthorized
            // evidence, even though TryRecordBound accepted weaker kinds.
            if (Path is not null && (record.Binding != Path.Binding || record.EvidenceKind != PelteRex.Core.Status.EvidenceKind.RealAuthorized))
            {
                issues.Add($"{Describe(record.Stage).Title}：缺少同一产品路径的真实授权证据。");
            }
        }

        if (Path is not null)
        {
            if (Path.BindingEvidenceKind != PelteRex.Core.Status.EvidenceKind.RealAuthorized)
            {
                issues.Add("产品路径绑定仅有夹具证据，真实路径验证保持 NOT_RUN。");
            }
            // Each inapplicable stage still waiting as NotRun produces an issue, so a bound plan
            // with any waivable stage stays flagged until every waiver is recorded.
            foreach (var record in Stages.Where(record => !IsApplicable(record.Stage)))
            {
                if (!VerifiedNotApplicable(record))
                {
                    issues.Add($"{Describe(record.Stage).Title}：不适用理由与真实绑定证据未核验。");
                }
            }
        }

        return issues;
    }

    /// <summary>
    /// Inapplicable stages that have not been waived still count here, because they start as
    /// NotRun.
    /// </summary>
    public int NotRunCount => Stages.Count(record => record.Outcome == StageOutcome.NotRun);
    /// <summary>
    /// The catalog that seeds every record and supplies the titles used in messages. Adding a stage
    /// here also requires a case in the path-based Prerequisites switch, which otherwise throws for
    /// it.
    /// </summary>
    public static IReadOnlyList<StageDefinition> Definitions { get; } =
    [
        new(
            ValidationStage.RealAgentDownload,
            "真实 Agent 下载",
            Requires:
                "真实网络、冻结资产身份与签名/发布清单依据；下载来源与版本/架构许可均已冻结",
            FixtureSpec:
                "Mock 传输与目录绑定夹具已就绪（离线自测，不等于真实下载）；"
                + "需要真实官方安装包与哈希依据",
            BudgetNote: "按单个 Agent 单次下载估算；不预置额度，逐次申请",
            RiskNote: "下载物被替换、来源变化、境内可达性未知"),
        new(
            ValidationStage.RealAgentLaunch,
            "真实 Agent 启动",
            Requires: "在本机安装并启动真实客户端；用户明确点击打开",
            FixtureSpec:
                "打开闸门与文件身份夹具已就绪（离线自测）；需要真实安装器与 UAC 路径",
            BudgetNote: "不产生服务费用",
            RiskNote: "UAC 取消/失败、安装器行为与静默安装差异"),
        new(
            ValidationStage.NativeConfigWrite,
            "原生配置写入",
            Requires:
                "需要单独授权在真实目标上写入；目标版本字段/路径/格式已冻结并具备适配证据；写前权限检查通过",
            FixtureSpec:
                "离线事务核心 25 项用例与 11 类夹具已就绪（离线自测，不等于真实写入）；需要真实原生配置文件",
            BudgetNote: "不产生服务费用",
            RiskNote: "覆盖用户自定义项、外部冲突、明文限制"),
        new(
            ValidationStage.ConfigReadBack,
            "配置读回",
            Requires: "需要单独授权读取真实目标文件；原生格式保真校验与 ACL 复核",
            FixtureSpec: "读回校验与保真校验接口已就绪；需要真实文件",
            BudgetNote: "不产生服务费用",
            RiskNote: "格式丢注释、编码差异、权限被继承修改"),
        new(
            ValidationStage.AgentLoad,
            "Agent 加载配置",
            Requires:
                "需要单独授权启动真实客户端并观察运行态；目标版本对应的重启或热加载行为已知",
            FixtureSpec: "三层状态分离已实现；需要真实运行态观测",
            BudgetNote: "不产生服务费用",
            RiskNote: "误把写入当已加载、优先级覆盖导致配置未生效"),
        new(
            ValidationStage.UserEnteredKey,
            "用户主动输入 Key",
            Requires: "由用户本人输入或明确授权导入；预算与额度由用户与 Alpha 官网承担",
            FixtureSpec: "脱敏、掩码与泄漏扫描均已就绪（离线自测）；需要一次真实输入",
            BudgetNote: "按用户自备额度；DS 不代扣、不托管",
            RiskNote: "密钥泄漏、日志/诊断残留、明文限制披露不足"),
        new(
            ValidationStage.AlphaEntryCheck,
            "Alpha 注册/充值入口核对",
            Requires: "单独授权访问 Alpha 页面；只核对两个入口与链接参数",
            FixtureSpec: "入口清单与 aff=<AFFILIATE_ID> 校验已实现；需要授权访问",
            BudgetNote: "不产生扣费（只核对入口，不充值）",
            RiskNote: "误增第三个入口、代登录、读取 Cookie"),
        new(
            ValidationStage.RealModelRequest,
            "真实模型请求",
            Requires: "授权 Key、固定 Agent 与版本、明确预算；由目标 Agent 自己发起请求",
            FixtureSpec: "假服务夹具已就绪（离线自测）；真实请求不能由夹具替代",
            BudgetNote: "需明确单次/总量预算上限与停止条件",
            RiskNote: "把夹具成功当真实成功、额度消耗、被服务方风控"),
        new(
            ValidationStage.UsbRemoval,
            "拔盘行为",
            Requires: "真实销售/授权 U 盘与原始制盘方案",
            FixtureSpec: "身份门槛与恢复授权策略已实现；需要真实介质",
            BudgetNote: "需要采购或提供一枚授权盘",
            RiskNote: "身份误判、写入中断、误删用户配置"),
        new(
            ValidationStage.IndependentRunAfterRemoval,
            "脱盘后 Agent 独立运行",
            Requires: "需要单独授权的真实介质与运行环境；已配置 Agent + 关闭 PelteRex 与拔出 U 盘",
            FixtureSpec: "无 PelteRex 进程依赖已由架构保证；需要真实运行验证",
            BudgetNote: "不产生额外费用",
            RiskNote: "残留代理依赖、配置路径指向 U 盘"),
        new(
            ValidationStage.CopyDiskAndImage,
            "复制盘与异介质映像测试",
            Requires:
                "需要单独授权并提供第二枚物理介质；复制工具与映像恢复到另一介质",
            FixtureSpec: "拒绝判定已实现；需要真实复制与映像",
            BudgetNote: "需要第二枚介质与制盘工具",
            RiskNote: "高级主控克隆风险、误把复制件当原盘"),
        new(
            ValidationStage.MainlandNoVpn,
            "中国境内无 VPN 分阶段测试",
            Requires: "需要单独授权的境内网络环境；目标 Agent 与版本、境内无 VPN",
            FixtureSpec: "可达性记录字段已就绪；需要真实网络分阶段实测",
            BudgetNote: "按阶段逐一申请网络时间窗",
            RiskNote: "把网页可达当下载/登录/请求成功、地区资格误判")
    ];
}
