/*
 * Drives the user-facing flows end to end against an offline mock target and the shipped agent
 * catalog. The ConfigWizard tests use a mock engine whose journal, backups and ownership lease
 * live under a per-test temp root. They step through select, import, preview, apply, restore and
 * cancel, checking each state's step and Can flags together with the target file hash. A
 * recovery-session test saves a Prepared journal record by hand and checks which restores are
 * blocked, need recovery or succeed. The NoviceFlow tests load the catalog copied beside the test
 * assembly, check it against its own SHA-256 and walk the novice steps and failure paths.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRex.Core.Catalog;
using PelteRex.Core.Config;
using PelteRex.Core.Download;
using PelteRex.Core.Flow;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;
using PelteRex.Fixtures;
using Xunit;

namespace PelteRex.Tests;

/// <summary>
/// Unlike FixtureTests, the root is not created up front, so Dispose deletes it only if a test
/// created it.
/// </summary>
public sealed class FlowTests : IDisposable
{
    /// <summary>
    /// This synthetic key uses the "sk-mock" prefix, which is also checked as a fixture fact.
    /// </summary>
    private const string FakeKey = "sk-mock-flowtest-0123456789abcdef";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-flow-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>The engine the mock loop runs on: journal, backups and lock files all inside the temp root.</summary>
    internal static ConfigTransactionEngine MockEngine(string root, string targetRoot, string adapterId) => new(
        new FileTransactionJournalStore(Path.Combine(root, "journal")),
        RealFileOperations.Instance,
        new RecoveryMaterialStore(RealFileOperations.Instance, Path.Combine(root, "backups"), NoCloudSyncDetector.Instance),
        new OfflineMockTarget.OfflineMockPermissionGuard(targetRoot),
        expectedRoot: targetRoot,
        ownership: new OfflineFixtureWriteOwnership(targetRoot),
        trustedRecoveryAdapters: new HashSet<string> { adapterId });

    /// <summary>
    /// Each call creates a mock target under _root/mock and a fresh engine trusting that target's
    /// adapter. The wizard runs in mock mode and uses the target's own write planner.
    /// </summary>
    private (OfflineMockTarget Target, ConfigWizard Wizard) MockWizard()
    {
        var target = OfflineMockTarget.Create(Path.Combine(_root, "mock"));
        var engine = MockEngine(_root, target.Root, target.Adapter.Binding.AdapterId);
        return (target, new ConfigWizard(target.Adapter, "离线 Mock", target.Identity, engine, mockMode: true, writePlanner: target.PlannedWrites));
    }

    [Fact]
    public void ConfigWizard_OnOfflineMock_WalksSelectImportPreviewApplyRestoreCancel()
    {
        var (target, wizard) = MockWizard();
        var baseline = target.CurrentSha256();
        // Before a target is selected, importing a key is not offered.
        Assert.False(wizard.State.CanImportKey);

        // Each state opens only the next action: selection enables import but not preview, and a
        // draft enables preview but not apply.
        var selected = wizard.SelectTarget();
        Assert.Equal(WizardStep.TargetSelected, selected.Step);
        Assert.True(selected.CanImportKey);
        Assert.False(selected.CanPreview);

        var draft = wizard.ImportKey(FakeKey, userConfirmed: true);
        Assert.Equal(WizardStep.DraftReady, draft.Step);
        Assert.True(draft.CanPreview);
        Assert.False(draft.CanApply);

        var preview = wizard.RequestPreview();
        Assert.Equal(WizardStep.PreviewReady, preview.Step);
        Assert.True(preview.CanApply);
        // Serializing the whole preview state to JSON checks that the key appears in none of its
        // public properties.
        Assert.DoesNotContain(FakeKey, JsonSerializer.Serialize(preview));
        Assert.Contains(preview.Preview!.Changes, change => change.IsSecret && change.FieldPath == "apiKey");
        // Previewing writes nothing, so the file still matches its baseline.
        Assert.Equal(baseline, target.CurrentSha256());

        var applied = wizard.ConfirmAndApply(userConfirmed: true);
        Assert.Equal(WizardStep.Applied, applied.Step);
        Assert.Equal(ApplyOutcomeKind.ConfigWritten, applied.LastOutcome);
        Assert.True(applied.CanRestore);
        // After the apply, the key is stored in plain text in the target config.
        Assert.Contains(FakeKey, target.ReadConfig());

        // A committed write is not undone by Cancel; only Restore brings the baseline back.
        Assert.Equal(WizardStep.Applied, wizard.Cancel().Step);
        // Restore puts the baseline bytes back, as the hash comparison shows.
        var restored = wizard.Restore(userConfirmed: true);
        Assert.Equal(WizardStep.Restored, restored.Step);
        Assert.Equal(baseline, target.CurrentSha256());

        var cancelled = wizard.Cancel();
        Assert.Equal(WizardStep.Cancelled, cancelled.Step);
        // After the final cancel, no action is offered any more.
        Assert.False(cancelled.CanCancel || cancelled.CanRestore || cancelled.CanApply);
    }

    [Fact]
    public void ConfigWizard_OnOfflineMock_WritesAKeyWithQuotesAndBackslashesAsValidJson()
    {
        // The key holds a literal double quote and a backslash. Parsing the written file and
        // reading apiKey back proves both were escaped into valid JSON.
        const string key = "sk-mock-\"quoted\"\\path-0123456789";
        var (target, wizard) = MockWizard();
        wizard.SelectTarget();
        wizard.ImportKey(key, userConfirmed: true);

        Assert.Equal(WizardStep.PreviewReady, wizard.RequestPreview().Step);
        Assert.Equal(WizardStep.Applied, wizard.ConfirmAndApply(userConfirmed: true).Step);
        Assert.Equal(key, JsonNode.Parse(target.ReadConfig())!["apiKey"]!.GetValue<string>());
    }

    [Fact]
    public void ConfigWizard_WithoutConfirmation_BlocksAndWritesNothing()
    {
        var (target, wizard) = MockWizard();
        var baseline = target.CurrentSha256();
        wizard.SelectTarget();
        // An unconfirmed import blocks, and the confirmed retry that follows still proceeds, so a
        // block at import does not end the wizard.
        Assert.Equal(WizardStep.Blocked, wizard.ImportKey(FakeKey, userConfirmed: false).Step);
        wizard.ImportKey(FakeKey, userConfirmed: true);
        wizard.RequestPreview();

        // An unconfirmed apply blocks, offers no restore and leaves the file at its baseline.
        var refused = wizard.ConfirmAndApply(userConfirmed: false);
        Assert.True(refused.Blocked);
        Assert.False(refused.CanRestore);
        Assert.Equal(baseline, target.CurrentSha256());
    }

    [Fact]
    public void ConfigWizard_InProductionModeWithFixtureIdentity_RefusesAtTargetSelection()
    {
        var target = OfflineMockTarget.Create(Path.Combine(_root, "mock"));
        // Without an engine and with mockMode false, the fixture identity is refused as soon as a
        // target is selected, and a reason mentions the fixture.
        var wizard = new ConfigWizard(target.Adapter, "离线 Mock", target.Identity, engine: null, mockMode: false);

        var state = wizard.SelectTarget();
        Assert.True(state.Blocked);
        Assert.Contains(state.BlockedReasons, reason => reason.Contains("夹具"));
    }

    [Fact]
    public void StartupRecoverySession_ListsInterruptedTransaction_AndRestoresOnlyWhenMutationAvailable()
    {
        var target = OfflineMockTarget.Create(Path.Combine(_root, "mock"));
        var engine = MockEngine(_root, target.Root, target.Adapter.Binding.AdapterId);
        // The record is saved into the same journal directory MockEngine reads, so the engine sees
        // an Apply transaction that never moved past Prepared.
        var txId = ConfigTransactionEngine.NewTransactionId();
        var sha = target.CurrentSha256();
        new FileTransactionJournalStore(Path.Combine(_root, "journal")).Save(TransactionJournalRecord.Create(
            txId, "fixture.offline-mock", target.Adapter.Binding.AdapterId, TransactionDirection.Apply,
            [new FileBaseline(Path.Combine(target.Root, "added.json"), true, "ABSENT", sha, null, "User")], target.Identity.Evidence, "中断的写入"));

        // With mutation unavailable, the scan still lists the transaction, but even a confirmed
        // restore is blocked.
        var readOnly = new StartupRecoverySession(engine, () => target.Identity, mutationAvailable: false);
        var listed = Assert.Single(readOnly.Scan());
        Assert.Equal(txId, listed.TransactionId);
        Assert.Equal(TransactionPhase.Prepared, listed.Phase);
        Assert.Equal(ApplyOutcomeKind.BlockedBySafetyCheck, readOnly.Restore(txId, userConfirmed: true).Kind);

        // This session is created without mutationAvailable, so mutation is allowed.
        var session = new StartupRecoverySession(engine, () => target.Identity);
        Assert.Equal(ApplyOutcomeKind.BlockedBySafetyCheck, session.Restore(txId, userConfirmed: false).Kind);
        // An unknown id is a safety block, while "UNCONFIRMABLE-JOURNAL" reports RecoveryRequired,
        // so the two ids take different paths.
        Assert.Equal(ApplyOutcomeKind.BlockedBySafetyCheck, session.Restore("TX-UNKNOWN", userConfirmed: true).Kind);
        Assert.Equal(ApplyOutcomeKind.RecoveryRequired, session.Restore("UNCONFIRMABLE-JOURNAL", userConfirmed: true).Kind);
        // The real restore runs last, which shows the earlier refusals did not use up the
        // transaction.
        Assert.Equal(ApplyOutcomeKind.ConfigRestored, session.Restore(txId, userConfirmed: true).Kind);
    }

    [Fact]
    public void NoviceFlow_OverShippedCatalog_WalksStartSelectPlanEntryRecoveryAndFailure()
    {
        // The catalog is read from the data folder beside the test assembly. Its expected hash is
        // computed from the same file, so this tests the load path and not a pinned hash.
        var path = Path.Combine(AppContext.BaseDirectory, "data", "PELTEREX_AGENT_CATALOG_v0.5.json");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        var startup = CatalogStartup.Load(path, sha);
        // On failure, the load problems are joined into the assertion message.
        Assert.True(startup.Ready, string.Join("；", startup.Problems));
        var catalog = startup.Catalog!;
        var flow = new NoviceFlow(catalog, CatalogBinding.FromLoad(startup.Load, startup.Load.Ok));
        Assert.Equal(FlowStep.Welcome, flow.State.Step);

        Assert.Equal(FlowStep.ChooseAgent, flow.Start().Step);
        var entry = catalog.Entries[0];
        var selected = flow.SelectAgent(entry.Id);
        Assert.Equal(FlowStep.PrepareAgent, selected.Step);
        Assert.Equal(entry.Id, selected.SelectedEntryId);
        // The flow starts without a probed medium, so new actions stay blocked.
        Assert.False(selected.CanPrepareAgent);

        // A clean preview does not enable Apply while the media gate refuses, and a reason from an
        // earlier blocked preview does not stay behind.
        flow.ConfigureService("alpha", requiresKeyForThisService: true, alphaSelected: true);
        // The preview is built by hand with a single non-secret change from "a" to "b".
        var preview = new ConfigPreview("TX", "adapter", entry.Id, [], [new ConfigFieldChange("model", "a", "b", false)], "改动", false, null, []);
        // Without the key list, the preview reports the blocked heading; with FakeKey passed, it
        // reaches the Preview step but Apply stays off.
        Assert.Equal("预览已阻断", flow.ShowPreview(preview).Heading);
        var shown = flow.ShowPreview(preview, [FakeKey]);
        Assert.Equal(FlowStep.Preview, shown.Step);
        Assert.False(shown.CanApply);
        Assert.Equal(selected.BlockedReasons, shown.BlockedReasons);

        // The download plan is refused with DenyNotFrozen.
        var plan = flow.CreateDownloadPlan(Path.Combine(_root, "downloads"))!;
        Assert.False(plan.Ok);
        Assert.Equal(DownloadPlanFactory.DenyNotFrozen, plan.ReasonCode);

        var (url, decision) = flow.OpenOfficialEntry(userClickedExplicitly: true);
        Assert.False(decision.Opened);
        // The expected reason depends on the entry: an empty URL means it has no official entry,
        // and any other URL is blocked in this phase.
        Assert.Equal(url.Length == 0 ? "DENY_NO_OFFICIAL_ENTRY" : "BLOCKED_THIS_PHASE", decision.ReasonCode);

        // Recovery is explained for an open transaction with no live session on the original
        // medium, and Apply stays off.
        var recovery = flow.ExplainRecovery(RecoveryAuthorizationPolicy.Decide(flow.MediaIdentity, hasOpenTransaction: true, liveSessionConfirmedOriginalMedia: false));
        Assert.Equal(FlowStep.Recovery, recovery.Step);
        Assert.Contains("不会删除恢复材料", recovery.Body);
        Assert.False(recovery.CanApply);

        // A failure keeps the selected entry and ends its body with the detail text passed in.
        var failure = flow.Fail(FailureReason.Network, "连接超时");
        Assert.Equal(FlowStep.Failure, failure.Step);
        Assert.Equal(FailureReason.Network, failure.Failure!.Reason);
        Assert.EndsWith("连接超时", failure.Failure.Body);
        Assert.Equal(entry.Id, failure.SelectedEntryId);
    }

    [Fact]
    public void NoviceFlow_SelectingUnknownEntry_FailsWithExplanation()
    {
        // The catalog is loaded the same way as above, but readiness is not asserted here.
        var path = Path.Combine(AppContext.BaseDirectory, "data", "PELTEREX_AGENT_CATALOG_v0.5.json");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        var startup = CatalogStartup.Load(path, sha);
        var flow = new NoviceFlow(startup.Catalog!, CatalogBinding.FromLoad(startup.Load, startup.Load.Ok));

        var state = flow.SelectAgent("NO-SUCH-ENTRY");
        Assert.Equal(FlowStep.Failure, state.Step);
        Assert.Equal(FailureReason.Unknown, state.Failure!.Reason);
        // After a failed selection, CreateDownloadPlan still returns a result, but it has no plan.
        Assert.Null(flow.CreateDownloadPlan(Path.Combine(_root, "downloads"))!.Plan);
    }
}
