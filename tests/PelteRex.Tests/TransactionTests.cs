/*
 * Exercises the config transaction engine on real files. Apply writes planned files with a journal
 * record and backups, Restore returns the baseline, and a startup scan finds open or unreadable
 * journals and blocks their targets. Engine builds a new engine over the same folders each call,
 * so state carries only through disk. Interrupt leaves an open record for later tests to scan,
 * restore or abandon. Retention planning and owner-only modes for secret writes are checked too.
 */
using System.Text;
using PelteRex.Core.Config;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;
using PelteRex.Fixtures;
using Xunit;

namespace PelteRex.Tests;

public sealed class TransactionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-tx-" + Guid.NewGuid().ToString("N"));
    private string TargetRoot => Path.Combine(_root, "target");
    private string Target => Path.Combine(TargetRoot, "config.json");
    private string JournalDir => Path.Combine(_root, "journal");
    private string BackupsDir => Path.Combine(_root, "backups");
    private FileTransactionJournalStore Store => new(JournalDir);
    /// <summary>
    /// Each access builds a new store and a recovery decision for confirmed original media, which
    /// Restore and SafeAbandon take as authority.
    /// </summary>
    private RecoveryDecision Decision => RecoveryAuthorizationPolicy.Decide(Identity(MediaIdentityOutcome.ConfirmedOriginal), true, false);

    public TransactionTests() => Directory.CreateDirectory(TargetRoot);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static MediaIdentityResult Identity(MediaIdentityOutcome outcome) => new(outcome, "测试证据", "测试", "2026-12-13");

    // A fresh engine over the same folders, as after a restart.
    private ConfigTransactionEngine Engine() => new(
        new FileTransactionJournalStore(JournalDir), RealFileOperations.Instance,
        new RecoveryMaterialStore(RealFileOperations.Instance, BackupsDir, NoCloudSyncDetector.Instance),
        new ScriptedPermissionGuard(), null, null, TargetRoot, new OfflineFixtureWriteOwnership(TargetRoot), new HashSet<string> { "adapter" });

    private byte[]? WriteTarget(string? text)
    {
        // A null text means the target should not exist, so there are no baseline bytes.
        if (text is null) return null;
        File.WriteAllText(Target, text);
        return File.ReadAllBytes(Target);
    }

    private ConfigApplyRequest Request(byte[]? baseline, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // A missing baseline is planned as a create expecting ABSENT. Otherwise the expected hash
        // is the baseline's SHA-256, which lets Apply notice an outside change.
        var write = new PlannedFileWrite(Target, baseline is null, baseline is null ? "ABSENT" : RecoveryMaterialStore.Sha256(baseline), bytes, RecoveryMaterialStore.Sha256(bytes));
        return new ConfigApplyRequest("entry", "adapter", [write], Identity(MediaIdentityOutcome.ConfirmedOriginal), false, "测试写入");
    }

    private string Interrupt(byte[]? baseline)
    {
        // The media goes away before the first replace: the journal keeps an open record.
        var result = Engine().Apply(Request(baseline, "v2") with { IdentityRecheck = () => Identity(MediaIdentityOutcome.Absent) });
        // The open record's id is returned for the test to act on.
        Assert.Equal(ApplyOutcomeKind.RecoveryRequired, result.Kind);
        return result.TransactionId;
    }

    [Theory]
    [InlineData("{\"a\":1}")]
    [InlineData(null)]
    public void ApplyEndsConfigWrittenAndRestoreGivesBackTheBaseline(string? original)
    {
        // In the null row there is no file at first, so Restore must leave the target absent
        // again.
        var baseline = WriteTarget(original);
        var applied = Engine().Apply(Request(baseline, "{\"a\":2}"));

        Assert.Equal(ApplyOutcomeKind.ConfigWritten, applied.Kind);
        Assert.Equal("{\"a\":2}", File.ReadAllText(Target));
        Assert.Equal(TransactionPhase.Committed, Store.Load(applied.TransactionId)!.Phase);
        // After a commit the staging file for this transaction is gone.
        Assert.False(File.Exists(ConfigTransactionEngine.StagingPath(Target, applied.TransactionId)));

        var restored = Engine().Restore(applied.TransactionId, Decision);

        Assert.Equal(ApplyOutcomeKind.ConfigRestored, restored.Kind);
        Assert.Equal(baseline, File.Exists(Target) ? File.ReadAllBytes(Target) : null);
        Assert.Equal(TransactionPhase.ConfigRestored, Store.Load(applied.TransactionId)!.Phase);
    }

    [Fact]
    public void OutsideChangeIsAConflictAndIsNotOverwritten()
    {
        var baseline = WriteTarget("v1");
        // The file changes after its baseline was read, so Apply reports a conflict and keeps the
        // outside content.
        File.WriteAllText(Target, "outside");
        Assert.Equal(ApplyOutcomeKind.ConflictDetected, Engine().Apply(Request(baseline, "v2")).Kind);
        Assert.Equal("outside", File.ReadAllText(Target));

        var applied = Engine().Apply(Request(File.ReadAllBytes(Target), "v2"));
        // An outside change after commit makes Restore skip that file and report PartialConflict.
        File.WriteAllText(Target, "outside again");
        var restored = Engine().Restore(applied.TransactionId, Decision);

        Assert.Equal(ApplyOutcomeKind.PartialConflict, restored.Kind);
        Assert.Equal(FileState.ExternalConflict, Assert.Single(restored.Files).State);
        Assert.Equal("outside again", File.ReadAllText(Target));
    }

    [Fact]
    public void InterruptedTransactionIsFoundOnStartupScanAndBlocksItsTarget()
    {
        var baseline = WriteTarget("v1");
        var id = Interrupt(baseline);
        var engine = Engine();

        // With media absent and no confirmed live session, the one open record needs read-only
        // recovery.
        var open = Assert.Single(engine.ScanOnStartup(Identity(MediaIdentityOutcome.Absent), liveSessionConfirmedOriginalMedia: false));
        Assert.Equal(id, open.TransactionId);
        Assert.Equal(RecoveryMode.ReadOnlyRecoveryRequired, open.Decision.Mode);
        Assert.Equal([Target], open.TargetPaths);
        Assert.True(engine.IsTargetBlocked(Target));
        // While the target is blocked, a new Apply on it is refused.
        Assert.Equal(ApplyOutcomeKind.BlockedBySafetyCheck, engine.Apply(Request(baseline, "v3")).Kind);

        // The target never left its baseline, which counts as restored and closes the record.
        Assert.Equal(ApplyOutcomeKind.ConfigRestored, engine.Restore(id, Decision).Kind);
        Assert.False(engine.IsTargetBlocked(Target));
        Assert.Equal("v1", File.ReadAllText(Target));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CorruptJournalShowsUnconfirmableAndIsNeverTrustedForAWrite(bool truncate)
    {
        var applied = Engine().Apply(Request(WriteTarget("v1"), "v2"));
        var file = Assert.Single(Directory.GetFiles(JournalDir));
        var bytes = File.ReadAllBytes(file);
        // Either cut short, or marked closed by hand (same length, still valid JSON).
        bytes = truncate ? bytes[..^3] : Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(bytes).Replace("\"Committed\"", "\"Cancelled\""));
        File.WriteAllBytes(file, bytes);
        var engine = Engine();

        // Both damages make the record unconfirmable, and the scan reports it under a fixed id
        // instead of its own. While it stands, Restore and Apply both return RecoveryRequired and
        // the committed v2 stays.
        Assert.Equal("UNCONFIRMABLE-JOURNAL", Assert.Single(engine.ScanOnStartup(Identity(MediaIdentityOutcome.ConfirmedOriginal), false)).TransactionId);
        Assert.True(engine.IsTargetBlocked(Target));
        Assert.Equal(ApplyOutcomeKind.RecoveryRequired, engine.Restore(applied.TransactionId, Decision).Kind);
        Assert.Equal(ApplyOutcomeKind.RecoveryRequired, engine.Apply(Request(File.ReadAllBytes(Target), "v3")).Kind);
        Assert.Equal("v2", File.ReadAllText(Target));
    }

    [Fact]
    public void JournalRecordIsConfirmableOnlyAsStored()
    {
        var id = Engine().Apply(Request(WriteTarget("v1"), "v2")).TransactionId;
        var stored = Store.Load(id)!;

        Assert.True(Store.IsConfirmable(stored));
        // Only the record exactly as loaded is confirmable; a copy with another phase, or null, is
        // not.
        Assert.False(Store.IsConfirmable(stored with { Phase = TransactionPhase.Cancelled }));
        Assert.False(Store.IsConfirmable(null));
    }

    [Fact]
    public void SafeAbandonNeedsConsentAndAVerifiedBackupAndNeverClosesACommit()
    {
        var baseline = WriteTarget("v1");
        var id = Interrupt(baseline);
        var engine = Engine();
        // The interrupted transaction leaves exactly one backup, the copy of the v1 baseline.
        var backup = Assert.Single(Directory.GetFiles(BackupsDir, "*", SearchOption.AllDirectories));

        // Without consent nothing closes; with consent, a backup whose content no longer matches
        // is refused and the target stays blocked.
        Assert.False(engine.SafeAbandon(id, Decision, userExplicitConsent: false, deleteSecretMaterials: true).Closed);
        File.WriteAllText(backup, "damaged");
        Assert.False(engine.SafeAbandon(id, Decision, true, true).Closed);
        Assert.True(engine.IsTargetBlocked(Target));

        File.WriteAllBytes(backup, baseline!);
        Assert.True(engine.SafeAbandon(id, Decision, true, true).Closed);
        // Once the backup matches again, abandoning with deleteSecretMaterials removes it and
        // records Cancelled.
        Assert.False(File.Exists(backup));
        Assert.Equal(TransactionPhase.Cancelled, Store.Load(id)!.Phase);
        Assert.False(engine.IsTargetBlocked(Target));

        var committed = engine.Apply(Request(baseline, "v2"));
        // A committed transaction is not closed by SafeAbandon.
        Assert.False(engine.SafeAbandon(committed.TransactionId, Decision, true, true).Closed);
    }

    [Fact]
    public void RetentionPlanKeepsUnresolvedAndTheNewestThreeUpToSevenDays()
    {
        var now = DateTimeOffset.UtcNow;
        // G builds a generation aged the given number of days before now.
        BackupGeneration G(string id, double days) => new(id, id, now.AddDays(-days));
        var generations = new[] { G("open", 30), G("a", 1), G("b", 2), G("c", 3), G("d", 4), G("edge", 7), G("stale", 7.5) };

        // With default limits, the unresolved open entry is kept whatever its age, plus the three
        // newest (a, b, c); d, edge and stale go.
        var byCount = BackupRetentionPolicy.Plan(generations, new HashSet<string> { "open" }, now);
        Assert.Equal(["open", "a", "b", "c"], byCount.Keep.Select(g => g.TransactionId));
        Assert.Equal(["d", "edge", "stale"], byCount.Remove.Select(g => g.TransactionId));

        // With room for ten, age alone decides: stale at 7.5 days goes and edge at exactly 7
        // stays. This time open is not in the unresolved set, so its 30 days remove it.
        var byAge = BackupRetentionPolicy.Plan(generations, new HashSet<string>(), now, maxGenerations: 10);
        Assert.Equal(["open", "stale"], byAge.Remove.Select(g => g.TransactionId).Order());
    }

    [Fact]
    public void SecretWriteUsesOwnerOnlyFilesHere()
    {
        // Unix file modes do not apply on Windows, so the test returns early there.
        if (OperatingSystem.IsWindows()) return;
        const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        var applied = Engine().Apply(Request(WriteTarget("k=old"), "k=new") with { ContainsSecret = true });

        Assert.Equal(ApplyOutcomeKind.ConfigWritten, applied.Kind);
        var backup = Assert.Single(Directory.GetFiles(BackupsDir, "*", SearchOption.AllDirectories));
        Assert.Equal(ownerOnly, File.GetUnixFileMode(backup));
        Assert.Equal(ownerOnly, File.GetUnixFileMode(Target));

        // A backup others may read is not used for recovery.
        File.SetUnixFileMode(backup, ownerOnly | UnixFileMode.GroupRead);
        // The group-readable backup is refused, so Restore needs recovery and k=new stays in
        // place.
        Assert.Throws<UnauthorizedAccessException>(() => WindowsPrivateFile.Verify(backup));
        Assert.Equal(ApplyOutcomeKind.RecoveryRequired, Engine().Restore(applied.TransactionId, Decision).Kind);
        Assert.Equal("k=new", File.ReadAllText(Target));
    }
}
