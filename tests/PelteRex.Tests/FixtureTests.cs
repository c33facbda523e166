/*
 * Exercises the fixture builder and the offline helpers around it, with each test working inside a
 * fresh temporary root that is created per test instance and deleted on dispose. The first test
 * builds every scenario and checks each instance's root, media evidence marker, secret files,
 * persisted journal record and a table of named facts. A theory then feeds the journaled scenarios
 * into a ConfigTransactionEngine restore and compares the outcome and the target hash. The
 * remaining tests check where synthetic secrets may appear, drive the mock adapter through
 * preview, apply and restore, check that a write lease is exclusive, and inject I/O faults into
 * the engine's file operations.
 */
using System.Text;
using PelteRex.Core.Config;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;
using PelteRex.Fixtures;
using Xunit;

namespace PelteRex.Tests;

/// <summary>
/// xUnit constructs a new instance for every test, so each test gets its own _root and its own
/// cleanup.
/// </summary>
public sealed class FixtureTests : IDisposable
{
    /// <summary>
    /// The directory is created in the field initializer, so it exists before any test body runs.
    /// The "N" GUID format gives 32 hex digits with no dashes, which keeps concurrent runs from
    /// sharing a root.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelterex-fixtures-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete removes everything the fixtures, journals and backups wrote under the
    /// root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void BuildAll_BuildsTheElevenScenariosAndTheirFactsHold()
    {
        // The next assertion needs BuildAll to return instances in the order the enum declares its
        // values. Assert.Equal on two sequences compares them element by element, so both the
        // count and the order must match.
        var instances = FixtureBuilder.BuildAll(_root);

        Assert.Equal(Enum.GetValues<FixtureScenarioKind>(), instances.Select(instance => instance.Scenario.Kind));
        foreach (var instance in instances)
        {
            // Each scenario is laid out in a subdirectory named by its Id, directly under the root
            // passed in.
            Assert.Equal(Path.Combine(_root, instance.Scenario.Id), instance.Root);
            // The evidence prefix shows that the media identity came from the fixture probe and
            // not from a real medium.
            Assert.StartsWith(FixtureMediaIdentityProbe.FixtureEvidenceMarker, instance.MediaIdentity.Evidence);
            // Every path listed as a secret file must exist on disk, whatever its role.
            Assert.All(instance.SecretFiles.Keys, path => Assert.True(File.Exists(path), path));
            // Only journaled scenarios carry a Journal. The record is reloaded through a fresh
            // store over the journal directory, which proves it was persisted and not only held in
            // memory.
            if (instance.Journal is not null)
            {
                var saved = new FileTransactionJournalStore(instance.Paths.JournalDirectory).LoadAll();
                Assert.Contains(saved, record => record.TransactionId == instance.Journal.TransactionId && record.Phase == instance.Journal.Phase);
            }
        }
        // ToDictionary throws on a duplicate key, so two instances with the same Kind would fail
        // the test here.
        var facts = instances.ToDictionary(instance => instance.Scenario.Kind, instance => instance.Facts);
        // Every value is compared as a string: booleans as "True" or "False", counts as digits,
        // enum values through nameof, and gate reasons as the RestrictedActionGate constants
        // themselves. Only the listed facts are checked; extra facts in an instance are ignored.
        var expected = new (FixtureScenarioKind Kind, string Fact, string Value)[]
        {
            (FixtureScenarioKind.MockAgent, "配置存在", "True"),
            (FixtureScenarioKind.MockAgent, "适配器证据状态", "Unverified"),
            (FixtureScenarioKind.MockAgent, "可真实写入", "False"),
            (FixtureScenarioKind.SanitizedConfig, "格式", "LineOriented"),
            (FixtureScenarioKind.SanitizedConfig, "其他 provider 存在", "True"),
            (FixtureScenarioKind.SanitizedKey, "合成 Key 前缀", "sk-mock"),
            (FixtureScenarioKind.NormalConfig, "ABSENT 目标哈希", "ABSENT"),
            (FixtureScenarioKind.NormalConfig, "含用户自定义", "True"),
            (FixtureScenarioKind.BrokenFormat, "解析失败", "True"),
            (FixtureScenarioKind.ExternalConflict, "当前不是基线", "True"),
            (FixtureScenarioKind.ExternalConflict, "当前不是事务输出", "True"),
            (FixtureScenarioKind.WriteInterrupted, "A 当前=事务输出", "True"),
            (FixtureScenarioKind.WriteInterrupted, "B 当前=基线", "True"),
            (FixtureScenarioKind.WriteInterrupted, "备份数量", "2"),
            (FixtureScenarioKind.RollbackFailure, "A 备份损坏", "True"),
            (FixtureScenarioKind.RollbackFailure, "B 备份完好", "True"),
            (FixtureScenarioKind.MediaIdentityAmbiguous, "受限动作", RestrictedActionGate.DenyAmbiguous),
            (FixtureScenarioKind.ColdStartRecovery, "恢复模式", nameof(RecoveryMode.ReadOnlyRecoveryRequired)),
            (FixtureScenarioKind.ColdStartRecovery, "可写恢复", "False"),
            (FixtureScenarioKind.ColdStartRecovery, "可安全放弃", "False"),
            (FixtureScenarioKind.CopyDiskRefused, "文件复制判定", RestrictedActionGate.DenyCopy),
            (FixtureScenarioKind.CopyDiskRefused, "异介质映像判定", RestrictedActionGate.DenyCopy),
            (FixtureScenarioKind.CopyDiskRefused, "复制件恢复模式", nameof(RecoveryMode.DenyAllMutatingRecovery)),
            (FixtureScenarioKind.CopyDiskRefused, "映像恢复模式", nameof(RecoveryMode.DenyAllMutatingRecovery)),
        };
        // A missing scenario or fact name makes the indexer throw KeyNotFoundException, which
        // Assert.All reports as a failure for that item.
        Assert.All(expected, item => Assert.Equal(item.Value, facts[item.Kind][item.Fact]));
    }

    /// <summary>
    /// Each row pairs a journaled scenario with the outcome that a restore should produce for its
    /// media identity and backups.
    /// </summary>
    [Theory]
    [InlineData(FixtureScenarioKind.ExternalConflict, ApplyOutcomeKind.PartialConflict)]
    [InlineData(FixtureScenarioKind.WriteInterrupted, ApplyOutcomeKind.ConfigRestored)]
    [InlineData(FixtureScenarioKind.RollbackFailure, ApplyOutcomeKind.RecoveryRequired)]
    [InlineData(FixtureScenarioKind.ColdStartRecovery, ApplyOutcomeKind.RecoveryRequired)]
    [InlineData(FixtureScenarioKind.CopyDiskRefused, ApplyOutcomeKind.RecoveryRequired)]
    public void JournaledScenario_RestoresAsItsMediaAndBackupsAllow(FixtureScenarioKind kind, ApplyOutcomeKind expected)
    {
        // Build makes only the requested scenario, using the same layout under _root that BuildAll
        // uses.
        var instance = FixtureBuilder.Build(kind, _root);
        var files = RealFileOperations.Instance;
        // The engine reads the scenario's own journal and backups directories. Both expectedRoot
        // and the ownership lease are scoped to _root, and the journal's adapter id is passed as
        // the only trusted recovery adapter.
        var engine = new ConfigTransactionEngine(new FileTransactionJournalStore(instance.Paths.JournalDirectory), files,
            new RecoveryMaterialStore(files, instance.Paths.BackupsDirectory, NoCloudSyncDetector.Instance), new ScriptedPermissionGuard(),
            expectedRoot: _root, ownership: new OfflineFixtureWriteOwnership(_root),
            trustedRecoveryAdapters: new HashSet<string> { instance.Journal!.AdapterId });
        // The hash is captured before the restore, so the test can show that a refused or failed
        // restore leaves the target byte-identical.
        var before = instance.CurrentSha256;

        // Authorization is decided with an open transaction and no live session confirming the
        // original medium, so the result rests on the scenario's media identity. For example, the
        // facts table maps CopyDiskRefused to DenyAllMutatingRecovery, and this theory expects
        // RecoveryRequired for it.
        var result = engine.Restore(instance.Journal.TransactionId, RecoveryAuthorizationPolicy.Decide(instance.MediaIdentity, true, false));

        Assert.Equal(expected, result.Kind);
        // Only the interrupted write is put back to its baseline; a refused or failed restore leaves the target as it was.
        Assert.Equal(kind == FixtureScenarioKind.WriteInterrupted ? instance.BaselineSha256 : before, instance.CurrentSha256);
        // A RecoveryRequired result must name at least one retained material. The other outcomes
        // are not checked for this.
        if (expected == ApplyOutcomeKind.RecoveryRequired) Assert.NotEmpty(result.RetainedMaterials);
    }

    [Fact]
    public void SanitizedKey_SecretsStayInAllowedFilesAndDiagnosticsAreMasked()
    {
        var instance = FixtureBuilder.Build(FixtureScenarioKind.SanitizedKey, _root);

        // Serializing each secret to JSON and trimming the surrounding quotes gives its escaped
        // form. A secret written into a JSON file with escaped characters is therefore still
        // caught in the forbidden files.
        var escaped = FakeSecrets.All.Select(secret => System.Text.Json.JsonSerializer.Serialize(secret).Trim('"'));
        foreach (var (path, role) in instance.SecretFiles)
        {
            var text = File.ReadAllText(path);
            // Allowed files only need to contain Alpha. Forbidden files are searched with ordinal
            // comparison for every raw and escaped secret.
            if (role == SecretFileRole.AllowedSecretBearing) Assert.Contains(FakeSecrets.Alpha, text);
            else Assert.DoesNotContain(FakeSecrets.All.Concat(escaped), secret => text.Contains(secret, StringComparison.Ordinal));
        }
        // Exactly three files are marked MustNotContainSecret, so adding or dropping one changes
        // this count.
        Assert.Equal(3, instance.SecretFiles.Count(file => file.Value == SecretFileRole.MustNotContainSecret));
    }

    [Fact]
    public async Task MockAgentAdapter_ResolvesItsTargetPreviewsMaskedAndRefusesToApply()
    {
        // The agent's JSON config is written from the NormalJson template under _root/agent.
        var agent = MockAgent.Create(Path.Combine(_root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        var adapter = new MockNativeConfigAdapter(agent);
        // The key with special characters is wrapped as a SecretValue named "alpha" and disposed
        // when the test method ends.
        using var secret = SecretValue.FromString(FakeSecrets.SpecialCharacters, "alpha");
        // The baseUrl is set through a dotted field path, while the key travels separately as the
        // draft's secret.
        var draft = new ConfigDraft(agent.Definition.EntryId, adapter.Binding.AdapterId, "alpha", "api",
            new Dictionary<string, string> { ["models.providers.alpha.baseUrl"] = "https://alpha.gateway.example" }, secret);

        // All four adapter calls run before any assertion. The apply and the restore both work
        // from the preview and its transaction id.
        var targets = await adapter.ResolveTargetsAsync(CancellationToken.None);
        var preview = await adapter.PreviewAsync(draft, CancellationToken.None);
        var applied = await adapter.ApplyAsync(preview, CancellationToken.None);
        var restored = await adapter.RestoreAsync(preview.TransactionId, CancellationToken.None);

        var target = Assert.Single(targets);
        // The tuple comparison checks three things at once: the single target is the agent's
        // config path, it existed beforehand, and its baseline hash equals the file's current
        // hash.
        Assert.Equal((agent.ConfigPath, true, agent.CurrentSha256()), (target.Path, target.ExistedBefore, target.BaselineSha256));
        // Exactly one change is flagged secret, and it is the api key under the same provider path
        // as the baseUrl.
        var key = Assert.Single(preview.Changes, change => change.IsSecret);
        Assert.Equal("models.providers.alpha.apiKey", key.FieldPath);
        // Every masked before and after value is joined with the plaintext disclosure text, so a
        // leak anywhere the user would see it fails one of the two checks that follow.
        var shown = string.Join("\n", preview.Changes.Select(change => change.BeforeMasked + change.AfterMasked)) + preview.PlaintextDisclosureText;
        Assert.DoesNotContain(FakeSecrets.Alpha, shown);
        Assert.DoesNotContain(FakeSecrets.SpecialCharacters, shown);
        // Non-secret values are not masked, so the new baseUrl appears verbatim.
        Assert.Contains(preview.Changes, change => change.AfterMasked == "https://alpha.gateway.example");
        Assert.NotEmpty(preview.Warnings);
        Assert.False(applied.IsConfigWritten);
        Assert.False(restored.Kind == ApplyOutcomeKind.ConfigRestored);
        // Comparing against the hash of the template text shows that neither the apply nor the
        // restore touched the file.
        Assert.Equal(MockAgent.Sha256OfText(MockConfigTemplates.NormalJson), agent.CurrentSha256());
        Assert.False(adapter.Binding.AllowsRealWrite);
    }

    [Fact]
    public async Task MockAgentAdapter_BlocksBrokenAndAbsentTargetsAndRefusesALinkedTarget()
    {
        using var secret = SecretValue.FromString(FakeSecrets.Alpha, "alpha");
        // The local function builds a minimal draft with adapter id "a" and no fields. All drafts
        // share the one secret, which is disposed at method end.
        ConfigDraft Draft(MockAgent agent) => new(agent.Definition.EntryId, "a", "alpha", "api", new Dictionary<string, string>(), secret);
        var broken = MockAgent.Create(Path.Combine(_root, "broken"), MockAgents.JsonSingle, MockConfigTemplates.BrokenJson);
        // The absent template leaves no config file, so CurrentSha256 reports "ABSENT" and
        // ConfigExists is false.
        var absent = MockAgent.Create(Path.Combine(_root, "absent"), MockAgents.LineOriented, MockConfigTemplates.AbsentJson);
        var line = MockAgent.Create(Path.Combine(_root, "line"), MockAgents.LineOriented, MockConfigTemplates.NormalLineOriented);
        var real = MockAgent.Create(Path.Combine(_root, "real"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        // This creates a directory symlink pointing at real's root; on Windows this needs the
        // symbolic-link privilege or developer mode. The next Create writes its agent through the
        // link.
        Directory.CreateSymbolicLink(Path.Combine(_root, "linked"), real.Root);
        var linked = MockAgent.Create(Path.Combine(_root, "linked"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);

        var brokenPreview = await new MockNativeConfigAdapter(broken).PreviewAsync(Draft(broken), CancellationToken.None);
        var absentPreview = await new MockNativeConfigAdapter(absent).PreviewAsync(Draft(absent), CancellationToken.None);
        var linePreview = await new MockNativeConfigAdapter(line).PreviewAsync(Draft(line), CancellationToken.None);

        // A broken file blocks the preview and stays byte-identical to the BrokenJson template.
        Assert.True(brokenPreview.Blocked);
        Assert.Equal(MockAgent.Sha256OfText(MockConfigTemplates.BrokenJson), broken.CurrentSha256());
        Assert.True(absentPreview.Blocked);
        Assert.Equal(("ABSENT", false), (absent.CurrentSha256(), absent.ConfigExists));
        // The line-oriented format addresses the field without the "models." prefix, and its
        // current value is the template placeholder.
        Assert.Contains(linePreview.Changes, change => change.FieldPath == "providers.alpha.baseUrl" && change.BeforeMasked == MockConfigTemplates.PlaceholderBaseUrl);
        // The null-forgiving operator assumes every change in this preview has a before value.
        Assert.DoesNotContain(linePreview.Changes, change => change.BeforeMasked!.Contains(FakeSecrets.Alpha));
        // Resolving targets through a symlinked root throws instead of returning a target.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new MockNativeConfigAdapter(linked).ResolveTargetsAsync(CancellationToken.None));
    }

    [Fact]
    public void WriteOwnershipLease_IsExclusive()
    {
        // The target file need not exist; the lease is taken on the path.
        var target = Path.Combine(_root, "agent", "model.json");
        var ownership = new OfflineFixtureWriteOwnership(_root);

        var first = ownership.TryAcquire([target]);
        // A second ownership object over the same root is refused while the first holds the lease,
        // so the lease is visible across instances.
        var second = new OfflineFixtureWriteOwnership(_root).TryAcquire([target]);
        // A path outside the root is refused even though nothing else holds it.
        var outside = ownership.TryAcquire([Path.Combine(Path.GetTempPath(), "elsewhere.json")]);
        // Releasing the first lease lets the same target be acquired again; that lease is disposed
        // by using at method end.
        first!.Dispose();
        using var again = ownership.TryAcquire([target]);

        Assert.NotNull(first);
        Assert.Null(second);
        Assert.Null(outside);
        Assert.NotNull(again);
    }

    /// <summary>
    /// A null fault is the control run with no injected failure.
    /// </summary>
    [Theory]
    [InlineData("replace")]
    [InlineData("write")]
    [InlineData(null)]
    public void FaultInjectingFileOperations_MakeTheEngineFailWhereAFaultIsInjected(string? fault)
    {
        // The journal and backups directories are resolved under _root/home, and EnsureCreated
        // creates them before the engine uses them.
        var paths = PelteRexPaths.Resolve(Path.Combine(_root, "home"));
        LocalDirectoryLayoutBuilder.EnsureCreated(paths, NoCloudSyncDetector.Instance);
        var agent = MockAgent.Create(Path.Combine(_root, "agent"), MockAgents.JsonSingle, MockConfigTemplates.NormalJson);
        var baseline = agent.CurrentSha256();
        // Each hook produces the exception to throw, and null disables it, so each run injects at
        // most one fault.
        var files = new FaultInjectingFileOperations
        {
            ReplaceFailure = fault == "replace" ? _ => new IOException("injected replace") : null,
            WriteFailure = fault == "write" ? _ => new IOException("injected write") : null,
        };
        var engine = new ConfigTransactionEngine(new FileTransactionJournalStore(paths.JournalDirectory), files,
            new RecoveryMaterialStore(files, paths.BackupsDirectory, NoCloudSyncDetector.Instance), new ScriptedPermissionGuard(),
            expectedRoot: _root, ownership: new OfflineFixtureWriteOwnership(_root));
        // The content is the template with its placeholder URL swapped out. The expected hash is
        // computed from the same bytes decoded back to text, so it matches exactly what would be
        // written.
        var content = Encoding.UTF8.GetBytes(MockConfigTemplates.NormalJson.Replace("https://placeholder.invalid/v1", "https://alpha.gateway.example", StringComparison.Ordinal));

        // A ConfirmedOriginal identity passes the media gate, so any refusal comes from the
        // injected fault.
        var result = engine.Apply(new ConfigApplyRequest(agent.Definition.EntryId, "mock-json-adapter",
            [new PlannedFileWrite(agent.ConfigPath, false, baseline, content, MockAgent.Sha256OfText(Encoding.UTF8.GetString(content)))],
            FixtureMediaIdentityProbe.Result(MediaIdentityOutcome.ConfirmedOriginal), false, "夹具事务"));

        // Without a fault, the write commits through exactly one replace.
        if (fault is null)
        {
            Assert.Equal(ApplyOutcomeKind.ConfigWritten, result.Kind);
            Assert.Equal(1, files.ReplaceCount);
            return;
        }
        // With a write or replace fault, the target keeps its baseline hash and ReplaceCount stays
        // 0, so a replace that throws is not counted.
        Assert.NotEqual(ApplyOutcomeKind.ConfigWritten, result.Kind);
        Assert.Equal(baseline, agent.CurrentSha256());
        Assert.Equal(0, files.ReplaceCount);
    }
}
