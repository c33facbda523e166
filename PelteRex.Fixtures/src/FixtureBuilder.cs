/*
 * Builds real on-disk fixtures for the eleven acceptance scenarios, so that checks run against
 * actual files, backups and journal records. Build validates the root, creates it and dispatches
 * on the scenario kind to one private builder. Each builder first calls PrepareHome to lay out a
 * home directory under root. It then creates one or two mock agents and sometimes writes backups,
 * log and diagnostics files or saves a journal record. It returns a FixtureInstance bundling those
 * objects with a dictionary of observed facts and a map of file paths to secret roles. BuildAll
 * repeats Build for every catalog entry, each in its own subdirectory.
 */
using System.Text.Json.Nodes;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;

namespace PelteRex.Fixtures;

/// <summary>
/// 夹具建造器。
/// 为什么：各阶段的前置条件必须用真实文件系统来验证——只有真文件、真备份、真损坏的文本，
/// 才能触发归属、锁、原子替换、冲突与恢复的真实路径；内存夹具只会测到测试者预设好的分支。
/// 用法：<see cref="Build"/> 把单个场景落到指定根目录；<see cref="BuildAll"/> 在根目录下为每个
/// 场景建一个子目录，便于一次性连跑全部验收。
/// </summary>
public static class FixtureBuilder
{
    /// <summary>日志根目录名。为什么：门径文档的语句以 ~/.pelterex/ 书写；在 Windows CI 上，照抄成
    /// 字面的 ~/.pelterex 会被相对路径处理成仓库里真实目录（而且大小写还不同），与声明的目标路径
    /// 完全无关。夹具把根放成固定的隔离画像名。</summary>
    public const string JournalRootName = "home";

    /// <summary>出场清单：11 个场景，一个不少。</summary>
    public static IReadOnlyList<FixtureScenario> Catalog => ScenarioCatalog;

    /// <summary>按场景种类取说明；找不到是编程错误，直接抛出而不兜底。</summary>
    public static FixtureScenario Describe(FixtureScenarioKind kind) =>
        ScenarioCatalog.First(scenario => scenario.Kind == kind);

    /// <summary>在 <paramref name="root"/> 下建立单个场景。</summary>
    public static FixtureInstance Build(FixtureScenarioKind kind, string root)
    {
        // A null root fails here, before any directory is touched; an empty or otherwise invalid
        // path is left for Directory.CreateDirectory to reject.
        ArgumentNullException.ThrowIfNull(root);
        // CreateDirectory also creates missing parents and does nothing if the folder exists, so
        // building again into the same root reuses it rather than failing.
        Directory.CreateDirectory(root);
        // Each arm returns a finished FixtureInstance; the discard arm catches values outside the
        // declared kinds, such as an integer cast to FixtureScenarioKind, and throws instead of
        // returning null.
        return kind switch
        {
            FixtureScenarioKind.MockAgent => BuildMockAgent(root),
            FixtureScenarioKind.SanitizedConfig => BuildSanitizedConfig(root),
            FixtureScenarioKind.SanitizedKey => BuildSanitizedKey(root),
            FixtureScenarioKind.NormalConfig => BuildNormalConfig(root),
            FixtureScenarioKind.BrokenFormat => BuildBrokenFormat(root),
            FixtureScenarioKind.ExternalConflict => BuildExternalConflict(root),
            FixtureScenarioKind.WriteInterrupted => BuildWriteInterrupted(root),
            FixtureScenarioKind.RollbackFailure => BuildRollbackFailure(root),
            FixtureScenarioKind.MediaIdentityAmbiguous => BuildMediaAmbiguous(root),
            FixtureScenarioKind.ColdStartRecovery => BuildColdStartRecovery(root),
            FixtureScenarioKind.CopyDiskRefused => BuildCopyDiskRefused(root),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "未知夹具场景。"),
        };
    }

    /// <summary>在 <paramref name="root"/> 下为每个场景建立独立子目录。</summary>
    public static IReadOnlyList<FixtureInstance> BuildAll(string root)
    {
        // Instances are collected in catalog order, so the returned list lines up index for index
        // with Catalog.
        var instances = new List<FixtureInstance>();
        foreach (var scenario in ScenarioCatalog)
        {
            // The subdirectory is named after the scenario Id, for example
            // root/FIX-07-WRITE-INTERRUPTED; the Ids in the catalog are all distinct, so no two
            // scenarios share files.
            instances.Add(Build(scenario.Kind, Path.Combine(root, scenario.Id)));
        }

        // Eleven instances are returned, one per catalog entry, each already fully written to
        // disk.
        return instances;
    }

    /// <summary>
    /// Returns the resolved paths together with the unchanged root; every caller discards the
    /// second item.
    /// </summary>
    private static (PelteRexPaths, string) PrepareHome(string root)
    {
        // 显式传入已解析的绝对路径。
        var paths = PelteRexPaths.Resolve(Path.Combine(root, JournalRootName));
        // Builders below write into folders of this layout (staging, backups, logs, diagnostics,
        // journal) only after this call, so it has to come first in each builder.
        LocalDirectoryLayoutBuilder.EnsureCreated(paths, NoCloudSyncDetector.Instance);
        // The root is passed back as given, not normalized.
        return (paths, root);
    }

    private static FixtureInstance BuildMockAgent(string root)
    {
        var (paths, _) = PrepareHome(root);
        // The JSON single-file agent with the normal template is the base case that the other JSON
        // scenarios reuse with small changes.
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        // Facts are stored as strings, so the booleans read back as "True" or "False". The
        // adapter's AllowsRealWrite is read from a fresh MockNativeConfigAdapter over this agent,
        // not from the agent itself.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.MockAgent),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: null,
            BaselineSha256: agent.CurrentSha256(),
            new Dictionary<string, string>
            {
                ["配置存在"] = agent.ConfigExists.ToString(),
                ["适配器证据状态"] = agent.Definition.EvidenceStatus.ToString(),
                ["可真实写入"] = new MockNativeConfigAdapter(agent).Binding.AllowsRealWrite.ToString(),
            },
            new Dictionary<string, SecretFileRole> { [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildSanitizedConfig(string root)
    {
        var (paths, _) = PrepareHome(root);
        // This scenario uses the line-oriented agent and template instead of JSON.
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.LineOriented, MockConfigTemplates.NormalLineOriented);
        // The "other provider" fact is an ordinal, case-sensitive substring test for the literal
        // section header "[providers.other]" in the current config text.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.SanitizedConfig),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: null,
            BaselineSha256: agent.CurrentSha256(),
            new Dictionary<string, string>
            {
                ["格式"] = agent.Definition.Format.ToString(),
                ["注释保留依据"] = "行式文本：非目标行不参与改动",
                ["其他 provider 存在"] = agent.ReadConfig().Contains("[providers.other]", StringComparison.Ordinal).ToString(),
            },
            new Dictionary<string, SecretFileRole> { [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildSanitizedKey(string root)
    {
        var (paths, _) = PrepareHome(root);
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);

        // 允许集合里放同一个 Key：原生配置（agent）、本事务私有暂存、受保护的恢复副本。
        var stagedPath = Path.Combine(paths.StagingDirectory, "tx-fixture", "model.json");
        // The backup goes under the backups folder and the staged copy under staging, both in a
        // "tx-fixture" subfolder.
        var backupPath = Path.Combine(paths.BackupsDirectory, "tx-fixture", "model.json.bak");
        // The subfolders are created explicitly because the layout only guarantees the top-level
        // folders; the null-forgiving operator holds because both paths end in a file name under a
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
        // The staged copy and the backup receive the same template text as the agent's config, so
        // all three allowed files carry identical content.
        File.WriteAllText(stagedPath, MockConfigTemplates.NormalJson);
        File.WriteAllText(backupPath, MockConfigTemplates.NormalJson);

        // 禁止集合里只能出现脱敏后的形态。
        var logPath = Path.Combine(paths.LogsDirectory, "pelterex.log");
        // The logger and its file sink are each handed a delegate returning FakeSecrets.All, so
        // the known synthetic secrets are available to them at write time rather than fixed at
        // construction.
        var logger = new ChineseLog(new ILogSink[] { new FileLogSink(logPath, () => FakeSecrets.All) }, () => FakeSecrets.All);
        // The raw FakeSecrets.Alpha is passed in on purpose; because the log file is then classed
        // MustNotContainSecret, the scenario only holds if the logging path keeps the raw value
        // out of the file.
        logger.Info("夹具：准备写入配置。", new Dictionary<string, string>
        {
            ["apiKey"] = FakeSecrets.Alpha,
        });

        // The diagnostics entry already carries the masked form, one operation record is added,
        // and FakeSecrets.All is passed alongside so the exporter is given the full secret list
        // too.
        var exported = DiagnosticsExporter.Export(
            paths.DiagnosticsDirectory,
            new[]
            {
                new LogEntry(DateTimeOffset.Now, LogLevel.Info, "夹具：脱敏诊断条目。",
                    new Dictionary<string, string> { ["apiKey"] = SecretMasker.Mask(FakeSecrets.Alpha) }),
            },
            new[] { OperationRecord.From("配置预览", agent.ConfigPath, "已脱敏") },
            FakeSecrets.All);
        // The exported file is renamed to a fixed name so later checks can find it without knowing
        // the name the exporter chose.
        var diagnosticsPath = Path.Combine(paths.DiagnosticsDirectory, "PelteRex-diagnostics-fixture.json");
        // Overwrite is true so that rebuilding into the same root replaces an earlier export
        // instead of throwing.
        File.Move(exported.Path, diagnosticsPath, overwrite: true);

        // The preview sample sits directly in root, outside the home layout, yet it is still
        // listed in the forbidden set below.
        var previewPath = Path.Combine(root, "preview-sample.txt");
        // Only the masked key is written, so this file should pass the no-secret scan.
        File.WriteAllText(previewPath, "预览样例：字段=apiKey 新值=" + SecretMasker.Mask(FakeSecrets.Alpha) + "\n");

        // The two count facts are literal "3" strings that match the three AllowedSecretBearing
        // and three MustNotContainSecret entries in the role map. The [..7] range takes the first
        // seven characters of Alpha and would throw ArgumentOutOfRangeException if Alpha were
        // shorter.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.SanitizedKey),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: null,
            BaselineSha256: agent.CurrentSha256(),
            new Dictionary<string, string>
            {
                ["允许集合数量"] = "3",
                ["禁止集合数量"] = "3",
                ["合成 Key 前缀"] = FakeSecrets.Alpha[..7],
            },
            new Dictionary<string, SecretFileRole>
            {
                [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing,
                [stagedPath] = SecretFileRole.AllowedSecretBearing,
                [backupPath] = SecretFileRole.AllowedSecretBearing,
                [logPath] = SecretFileRole.MustNotContainSecret,
                [diagnosticsPath] = SecretFileRole.MustNotContainSecret,
                [previewPath] = SecretFileRole.MustNotContainSecret,
            });
    }

    private static FixtureInstance BuildNormalConfig(string root)
    {
        var (paths, _) = PrepareHome(root);
        // The existing agent gets the full normal template, which the facts below probe for
        // "other", userCustom and permissions.
        var existing = MockAgent.Create(Path.Combine(root, "agent-existing"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        // The second agent is created with an empty configText; this is the first-creation
        // (ABSENT) target, and its CurrentSha256 is recorded as it comes back.
        var absent = MockAgent.Create(Path.Combine(root, "agent-absent"), MockAgents.JsonSingle, configText: "");

        // The baseline hash is the existing agent's, and only the existing config is listed in the
        // role map, since the absent target is expected to hold no key.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.NormalConfig),
            root,
            paths,
            existing,
            SecondaryAgent: absent,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: null,
            BaselineSha256: existing.CurrentSha256(),
            new Dictionary<string, string>
            {
                ["已有配置哈希"] = existing.CurrentSha256(),
                ["ABSENT 目标哈希"] = absent.CurrentSha256(),
                ["含其他 provider"] = existing.ReadConfig().Contains("\"other\"", StringComparison.Ordinal).ToString(),
                ["含用户自定义"] = existing.ReadConfig().Contains("userCustom", StringComparison.Ordinal).ToString(),
                ["含权限规则"] = existing.ReadConfig().Contains("permissions", StringComparison.Ordinal).ToString(),
            },
            new Dictionary<string, SecretFileRole> { [existing.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildBrokenFormat(string root)
    {
        var (paths, _) = PrepareHome(root);
        // The text has a trailing comma after the baseUrl value, and it closes only three of its
        // four opening braces, so the outer object is never closed.
        const string broken = "{\n  \"models\": {\n    \"providers\": {\n      \"alpha\": { \"baseUrl\": \"https://placeholder.invalid/v1\", }\n    }\n  }";
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, broken);

        // The flag stays false if parsing somehow succeeds, which the "parse failed" fact then
        // exposes.
        var parseFailed = false;
        try
        {
            // The parsed node is discarded; only whether Parse throws matters here.
            JsonNode.Parse(agent.ReadConfig());
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is caught, so an I/O error while reading the config still
            // propagates out of Build.
            parseFailed = true;
        }

        return new FixtureInstance(
            Describe(FixtureScenarioKind.BrokenFormat),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: null,
            BaselineSha256: agent.CurrentSha256(),
            new Dictionary<string, string>
            {
                ["解析失败"] = parseFailed.ToString(),
                ["当前哈希"] = agent.CurrentSha256(),
            },
            new Dictionary<string, SecretFileRole> { [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildExternalConflict(string root)
    {
        var (paths, _) = PrepareHome(root);
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);

        // 制造"预览->确认"窗口期：基线记录下来，随后目标被外部修改。
        var baselineHash = agent.CurrentSha256();
        // The journal store is rooted at the layout's journal folder, which PrepareHome created.
        var journalStore = new FileTransactionJournalStore(paths.JournalDirectory);
        // The single baseline carries the pre-change hash together with a fixed recorded output
        // hash, so the file will later match neither of them. No WithPhase call is made, so the
        // record keeps whatever phase Create assigns.
        var record = TransactionJournalRecord.Create(
            "TX-FIX-EXTERNAL-CONFLICT",
            agent.Definition.EntryId,
            "mock-json-adapter",
            TransactionDirection.Apply,
            new[]
            {
                new FileBaseline(agent.ConfigPath, false, baselineHash,
                    "1111111111111111111111111111111111111111111111111111111111111111",
                    "TX-FIX-EXTERNAL-CONFLICT/00-model.json.bak", "User"),
            },
            "夹具：原授权介质已确认", "夹具事务：预览后目标被外部修改");
        // Saving before the append is what creates the window: the journal records the hash taken
        // before the external edit.
        journalStore.Save(record);
        // The appended text changes the file's bytes, so its hash no longer equals the recorded
        // baseline.
        agent.AppendConfigDirect("\n// 外部修改：夹具追加内容\n");

        // Both comparison facts below are expected to read "True": the current hash differs from
        // the baseline and from the recorded output.
        var currentHash = agent.CurrentSha256();
        return new FixtureInstance(
            Describe(FixtureScenarioKind.ExternalConflict),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: record,
            BaselineSha256: baselineHash,
            new Dictionary<string, string>
            {
                ["基线哈希"] = baselineHash,
                ["事务输出哈希"] = "1111111111111111111111111111111111111111111111111111111111111111",
                ["当前哈希"] = currentHash,
                ["当前不是基线"] = (currentHash != baselineHash).ToString(),
                ["当前不是事务输出"] = (currentHash != "1111111111111111111111111111111111111111111111111111111111111111").ToString(),
            },
            new Dictionary<string, SecretFileRole> { [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildWriteInterrupted(string root)
    {
        var (paths, _) = PrepareHome(root);
        // A is the JSON agent and B the line-oriented one, so recovery has to handle both formats
        // within one transaction.
        var first = MockAgent.Create(Path.Combine(root, "agent-a"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        var second = MockAgent.Create(Path.Combine(root, "agent-b"), MockAgents.LineOriented, MockConfigTemplates.NormalLineOriented);

        // Both baselines are taken before any write, so they describe the untouched templates.
        var firstBaseline = first.CurrentSha256();
        var secondBaseline = second.CurrentSha256();

        // 真正落盘"A 已替换为输出、B 尚未替换"的中断态。
        var firstOutput = MockConfigTemplates.NormalJson.Replace("https://placeholder.invalid/v1", "https://alpha.gateway.example", StringComparison.Ordinal);
        // Only A is written. The URL replacement must actually find its target in the template, or
        // the "output" would equal the baseline and the two states could not be told apart.
        first.WriteConfigDirect(firstOutput);
        // A's recorded output hash is measured from disk after the write, not computed from the
        // text.
        var firstActualHash = first.CurrentSha256();

        // B's output hash is computed from text alone and never written, so B stays at its
        // baseline on disk.
        var secondOutputHash = MockAgent.Sha256OfText(MockConfigTemplates.NormalLineOriented.Replace("https://placeholder.invalid/v1", "https://alpha.gateway.example", StringComparison.Ordinal));

        // 备份真实落盘。
        var transactionId = "TX-FIX-INTERRUPTED";
        // The backup folder name equals the transaction Id, matching the prefix of the relative
        // backup paths in the record.
        var backupDir = Path.Combine(paths.BackupsDirectory, transactionId);
        Directory.CreateDirectory(backupDir);
        // Each backup holds the original template text, which is what its file contained before
        // the write.
        File.WriteAllText(Path.Combine(backupDir, "00-model.json.bak"), MockConfigTemplates.NormalJson);
        File.WriteAllText(Path.Combine(backupDir, "01-config.toml.bak"), MockConfigTemplates.NormalLineOriented);

        var journalStore = new FileTransactionJournalStore(paths.JournalDirectory);
        // Phase is forced to Applying, leaving the durable record mid-apply. Each FileBaseline's
        // backup path is a literal string relative to the backups directory, so it must stay in step
        // with the file names written under backupDir above and with the "<tx>/NN-<file>.bak" form
        // RecoveryMaterialStore.PlanRelativePath gives, which restore checks before it reads a byte.
        var record = TransactionJournalRecord.Create(
            transactionId,
            first.Definition.EntryId,
            "mock-multi-file-adapter",
            TransactionDirection.Apply,
            new[]
            {
                new FileBaseline(first.ConfigPath, false, firstBaseline, firstActualHash, transactionId + "/00-model.json.bak", "User"),
                new FileBaseline(second.ConfigPath, false, secondBaseline, secondOutputHash, transactionId + "/01-config.toml.bak", "User"),
            },
            "夹具：原授权介质已确认", "夹具事务：两文件事务在 A 替换后中断")
            .WithPhase(TransactionPhase.Applying);
        // The record is saved only after both backups exist, so a reader of this journal finds its
        // recovery material already in place.
        journalStore.Save(record);

        // On a fresh root the backup count reads "2"; a rebuild into the same root overwrites the
        // same two names, so the count stays 2.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.WriteInterrupted),
            root,
            paths,
            first,
            SecondaryAgent: second,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: record,
            BaselineSha256: firstBaseline,
            new Dictionary<string, string>
            {
                ["A 当前=事务输出"] = (first.CurrentSha256() == firstActualHash).ToString(),
                ["B 当前=基线"] = (second.CurrentSha256() == secondBaseline).ToString(),
                ["B 输出哈希（未写入）"] = secondOutputHash,
                ["备份数量"] = Directory.GetFiles(backupDir).Length.ToString(),
            },
            new Dictionary<string, SecretFileRole>
            {
                [first.ConfigPath] = SecretFileRole.AllowedSecretBearing,
                [second.ConfigPath] = SecretFileRole.AllowedSecretBearing,
            });
    }

    private static FixtureInstance BuildRollbackFailure(string root)
    {
        var (paths, _) = PrepareHome(root);
        var first = MockAgent.Create(Path.Combine(root, "agent-a"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        var second = MockAgent.Create(Path.Combine(root, "agent-b"), MockAgents.LineOriented, MockConfigTemplates.NormalLineOriented);

        var firstBaseline = first.CurrentSha256();
        var secondBaseline = second.CurrentSha256();
        // The setup mirrors the write-interrupted case: A is moved to the output, and B keeps its
        // baseline with only its output hash computed.
        var firstOutput = MockConfigTemplates.NormalJson.Replace("https://placeholder.invalid/v1", "https://alpha.gateway.example", StringComparison.Ordinal);
        first.WriteConfigDirect(firstOutput);
        var firstActualHash = first.CurrentSha256();
        var secondOutputHash = MockAgent.Sha256OfText(MockConfigTemplates.NormalLineOriented.Replace("https://placeholder.invalid/v1", "https://alpha.gateway.example", StringComparison.Ordinal));

        // 备份 A 被截断（数据损坏），B 完好。恢复必须先校验 A 的备份再动手。
        var transactionId = "TX-FIX-ROLLBACK-FAIL";
        var backupDir = Path.Combine(paths.BackupsDirectory, transactionId);
        Directory.CreateDirectory(backupDir);
        // Only A's backup is damaged, under the same relative name the journal record points to,
        // so the restore reaches the truncated file.
        var truncatedBackupPath = Path.Combine(backupDir, "00-model.json.bak");
        // The template is encoded as UTF-8 bytes so the cut can be made at a byte count.
        var wholeBytes = System.Text.Encoding.UTF8.GetBytes(MockConfigTemplates.NormalJson);
        // Integer division keeps the first third, for example 300 bytes become 100; the cut can
        // fall inside a multibyte UTF-8 character, and the bytes are written raw.
        File.WriteAllBytes(truncatedBackupPath, wholeBytes[..(wholeBytes.Length / 3)]);
        // B's backup is written whole, so the restore can verify one backup and reject the other
        // within the same transaction.
        File.WriteAllText(Path.Combine(backupDir, "01-config.toml.bak"), MockConfigTemplates.NormalLineOriented);

        var journalStore = new FileTransactionJournalStore(paths.JournalDirectory);
        // This record's direction is Rollback rather than Apply, and it is forced into the
        // Applying phase like the interrupted case.
        var record = TransactionJournalRecord.Create(
            transactionId,
            first.Definition.EntryId,
            "mock-multi-file-adapter",
            TransactionDirection.Rollback,
            new[]
            {
                new FileBaseline(first.ConfigPath, false, firstBaseline, firstActualHash, transactionId + "/00-model.json.bak", "User"),
                new FileBaseline(second.ConfigPath, false, secondBaseline, secondOutputHash, transactionId + "/01-config.toml.bak", "User"),
            },
            "夹具：原授权介质已确认", "夹具事务：备份损坏的恢复尝试")
            .WithPhase(TransactionPhase.Applying);
        journalStore.Save(record);

        // The backup facts hash the backup file on disk and compare it with the baselines taken
        // from the live configs.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.RollbackFailure),
            root,
            paths,
            first,
            SecondaryAgent: second,
            MediaIdentity: FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal),
            Journal: record,
            BaselineSha256: firstBaseline,
            new Dictionary<string, string>
            {
                ["A 备份期望哈希"] = firstBaseline,
                ["A 备份实际哈希"] = MockAgent.Sha256OfFile(truncatedBackupPath),
                ["A 备份损坏"] = (MockAgent.Sha256OfFile(truncatedBackupPath) != firstBaseline).ToString(),
                ["A 当前=事务输出"] = (first.CurrentSha256() == firstActualHash).ToString(),
                ["B 备份完好"] = (MockAgent.Sha256OfFile(Path.Combine(backupDir, "01-config.toml.bak")) == secondBaseline).ToString(),
            },
            new Dictionary<string, SecretFileRole>
            {
                [first.ConfigPath] = SecretFileRole.AllowedSecretBearing,
                [second.ConfigPath] = SecretFileRole.AllowedSecretBearing,
            });
    }

    private static FixtureInstance BuildMediaAmbiguous(string root)
    {
        var (paths, _) = PrepareHome(root);
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        // No journal is saved here, which matches the literal "False" open-transaction fact below.
        var mediaProbe = FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.Ambiguous);
        // Only the gate's ReasonCode is kept as a fact; the probe result itself travels in the
        // instance's MediaIdentity.
        var decision = RestrictedActionGate.DecideForNewActions(mediaProbe);
        return new FixtureInstance(
            Describe(FixtureScenarioKind.MediaIdentityAmbiguous),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: mediaProbe,
            Journal: null,
            BaselineSha256: agent.CurrentSha256(),
            new Dictionary<string, string>
            {
                ["存在未完成事务"] = "False",
                ["受限动作"] = decision.ReasonCode,
            },
            new Dictionary<string, SecretFileRole> { [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildColdStartRecovery(string root)
    {
        var (paths, _) = PrepareHome(root);
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        // The config path is captured once because both the journal baseline and the role map use
        // it.
        var filePath = agent.ConfigPath;
        var baseline = agent.CurrentSha256();

        var backupDir = Path.Combine(paths.BackupsDirectory, "TX-FIX-COLD-START");
        Directory.CreateDirectory(backupDir);
        // The backup holds the template text, that is the file's pre-change content.
        File.WriteAllText(Path.Combine(backupDir, "00-model.json.bak"), MockConfigTemplates.NormalJson);

        var journalStore = new FileTransactionJournalStore(paths.JournalDirectory);
        // The record pairs the real baseline with a fixed recorded output hash and is forced into
        // Applying, so an open transaction exists at "startup".
        var record = TransactionJournalRecord.Create(
            "TX-FIX-COLD-START",
            agent.Definition.EntryId,
            "mock-json-adapter",
            TransactionDirection.Apply,
            new[]
            {
                new FileBaseline(filePath, false, baseline,
                    "2222222222222222222222222222222222222222222222222222222222222222",
                    "TX-FIX-COLD-START/00-model.json.bak", "User"),
            },
            "夹具：未确认介质身份", "夹具事务：冷启动后仍有未完成事务")
            .WithPhase(TransactionPhase.Applying);
        journalStore.Save(record);

        var mediaProbe = FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.Ambiguous);
        // hasOpenTransaction is true because this scenario saves an Applying journal.
        // liveSessionConfirmedOriginalMedia is false so no approval from an earlier session is assumed, which is the
        // cold-start condition this scenario exists to check.
        var decision = RecoveryAuthorizationPolicy.Decide(mediaProbe, hasOpenTransaction: true, liveSessionConfirmedOriginalMedia: false);
        // All four fields of the recovery decision are stored as strings so the checks can read
        // the mode and each permission.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.ColdStartRecovery),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: mediaProbe,
            Journal: record,
            BaselineSha256: baseline,
            new Dictionary<string, string>
            {
                ["恢复模式"] = decision.Mode.ToString(),
                ["可写恢复"] = decision.MayWriteRecovery.ToString(),
                ["可安全放弃"] = decision.MaySafeAbandon.ToString(),
                ["可关闭事务"] = decision.MayCloseTransaction.ToString(),
            },
            new Dictionary<string, SecretFileRole> { [filePath] = SecretFileRole.AllowedSecretBearing, [Path.Combine(backupDir, "00-model.json.bak")] = SecretFileRole.AllowedSecretBearing });
    }

    private static FixtureInstance BuildCopyDiskRefused(string root)
    {
        var (paths, _) = PrepareHome(root);
        var agent = MockAgent.Create(Path.Combine(root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        // The baseline is taken from the untouched template; this builder makes no change to the
        // config.
        var baseline = agent.CurrentSha256();

        var journalStore = new FileTransactionJournalStore(paths.JournalDirectory);
        // No WithPhase call is made here, unlike the cold-start record.
        var record = TransactionJournalRecord.Create(
            "TX-FIX-COPY-DISK",
            agent.Definition.EntryId,
            "mock-json-adapter",
            TransactionDirection.Apply,
            new[]
            {
                new FileBaseline(agent.ConfigPath, false, baseline,
                    "3333333333333333333333333333333333333333333333333333333333333333",
                    "TX-FIX-COPY-DISK/00-model.json.bak", "User"),
            },
            "夹具：确认为普通文件复制", "夹具事务：复制盘上的未完成事务");
        journalStore.Save(record);

        // Two outcomes are covered, a plain file copy and a disk image on different media; only
        // copyProbe becomes the instance's MediaIdentity, while imageProbe is used only in the
        // facts.
        var copyProbe = FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.UnauthorizedCopyHashMismatch);
        var imageProbe = FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.UnauthorizedCopySevereQuorum);
        // The positional true, false arguments to Decide mean an open transaction and no
        // live-session confirmation, the same as the named call in the cold-start builder.
        return new FixtureInstance(
            Describe(FixtureScenarioKind.CopyDiskRefused),
            root,
            paths,
            agent,
            SecondaryAgent: null,
            MediaIdentity: copyProbe,
            Journal: record,
            BaselineSha256: baseline,
            new Dictionary<string, string>
            {
                ["文件复制判定"] = RestrictedActionGate.DecideForNewActions(copyProbe).ReasonCode,
                ["异介质映像判定"] = RestrictedActionGate.DecideForNewActions(imageProbe).ReasonCode,
                ["复制件恢复模式"] = RecoveryAuthorizationPolicy.Decide(copyProbe, true, false).Mode.ToString(),
                ["映像恢复模式"] = RecoveryAuthorizationPolicy.Decide(imageProbe, true, false).Mode.ToString(),
            },
            new Dictionary<string, SecretFileRole> { [agent.ConfigPath] = SecretFileRole.AllowedSecretBearing });
    }

    /// <summary>
    /// Entries are in scenario order and supply the Ids that BuildAll uses as folder names.
    /// Describe picks an entry by Kind with First, which throws InvalidOperationException if a kind
    /// has no entry.
    /// </summary>
    private static readonly FixtureScenario[] ScenarioCatalog =
    {
        new(FixtureScenarioKind.MockAgent, "FIX-01-MOCK-AGENT",
            "MockAgent 基础夹具",
            "一个可落盘的假 Agent：自己的目录、原生配置文件与身份字段。",
            new[] { "把夹具当成真实 Agent", "未验证就进入真实写入路径" },
            new[] { "夹具可解析、可读回、可计算哈希", "适配器证据状态保持未验证" }),

        new(FixtureScenarioKind.SanitizedConfig, "FIX-02-SANITIZED-CONFIG",
            "脱敏配置夹具",
            "行式文本配置：含注释、未知段、另一个 provider 与合成 Key，全部为合成内容。",
            new[] { "把合成 Key 当成真实凭据", "改动非目标段或注释" },
            new[] { "仅目标 provider 字段可被定位", "非目标段与注释可原样保留" }),

        new(FixtureScenarioKind.SanitizedKey, "FIX-03-SANITIZED-KEY",
            "脱敏 Key 与秘密归属盘点",
            "同一合成 Key 出现在允许集合（原生配置、私有暂存、受保护恢复副本）与禁止集合（日志、预览、诊断导出）两类文件里。",
            new[] { "秘密进入日志/预览/诊断导出", "只靠扫描器排除就宣称安全" },
            new[] { "禁止集合里扫描不到秘密", "允许集合里确实存在秘密（扫描非空转）" }),

        new(FixtureScenarioKind.NormalConfig, "FIX-04-NORMAL-CONFIG",
            "正常配置夹具",
            "已有完整配置（含其他 provider、MCP、权限、用户自定义）与一份首次创建（ABSENT）目标。",
            new[] { "覆盖用户自定义项与其他 provider", "把 ABSENT 当成已有配置处理" },
            new[] { "只定位获授权字段", "ABSENT 目标无备份可读" }),

        new(FixtureScenarioKind.BrokenFormat, "FIX-05-BROKEN-FORMAT",
            "配置格式错误夹具",
            "目标配置语法损坏（缺闭合括号与多余逗号）。",
            new[] { "损坏语法下盲写", "把损坏当空配置重置" },
            new[] { "解析失败可被检出", "目标字节保持不变" }),

        new(FixtureScenarioKind.ExternalConflict, "FIX-06-EXTERNAL-CONFLICT",
            "外部修改冲突夹具",
            "PREPARED 事务之后、替换之前，目标文件被外部修改。",
            new[] { "用早先预览覆盖外部新内容", "把外部冲突当成写入成功" },
            new[] { "当前哈希既非基线也非事务输出", "冲突进入 PARTIAL_CONFLICT 而不被覆盖" }),

        new(FixtureScenarioKind.WriteInterrupted, "FIX-07-WRITE-INTERRUPTED",
            "写入中断夹具",
            "两文件事务：A 已替换为本事务输出，B 仍未替换，持久日志处于 APPLYING。",
            new[] { "把多文件操作当成整体原子", "把中断当成提交成功" },
            new[] { "逐文件可判定（A=输出，B=基线）", "恢复材料完整可读" }),

        new(FixtureScenarioKind.RollbackFailure, "FIX-08-ROLLBACK-FAILURE",
            "回滚失败夹具",
            "备份损坏（被截断），目标当前等于本事务输出。",
            new[] { "使用损坏备份写目标", "因备份缺失就无条件删除目标" },
            new[] { "备份校验失败时不写目标", "保留材料并保持 RECOVERY_REQUIRED" }),

        new(FixtureScenarioKind.MediaIdentityAmbiguous, "FIX-09-MEDIA-AMBIGUOUS",
            "U 盘身份不明夹具",
            "介质标识缺失或冲突，且没有未完成事务。",
            new[] { "身份不明时仍开始新的下载或配置写入", "误称欠费或要求激活" },
            new[] { "受限动作被拒绝并给中文说明", "不影响电脑上其他 Agent 独立运行" }),

        new(FixtureScenarioKind.ColdStartRecovery, "FIX-10-COLD-START-RECOVERY",
            "冷启动恢复夹具",
            "存在未完成事务，冷启动后身份未确认。",
            new[] { "冷启动时安全放弃或删除恢复材料", "自动继承上一会话的授权" },
            new[] { "只读检查并保持 RECOVERY_REQUIRED", "确认原盘或合法替换盘后才可写恢复" }),

        new(FixtureScenarioKind.CopyDiskRefused, "FIX-11-COPY-DISK-REFUSED",
            "复制盘拒绝夹具",
            "确认的普通文件复制与异介质磁盘映像，且存在未完成事务。",
            new[] { "用复制盘解锁有写入的恢复", "把复制件当成合法替换盘" },
            new[] { "全部有写入恢复被拒绝", "保留恢复材料与占用" }),
    };
}
