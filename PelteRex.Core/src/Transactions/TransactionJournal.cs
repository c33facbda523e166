namespace PelteRex.Core.Transactions;

/// <summary>
/// Persisted phase of a transaction. Prepared, Applying, RecoveryRequired and UserActionRequired
/// are open (see ConfigTransactionEngine.IsOpen) and keep their targets blocked.
/// </summary>
public enum TransactionPhase
{
    Prepared,
    Applying,
    Committed,
    RecoveryRequired,
    UserActionRequired,
    PartialConflict,
    ConfigRestored,
    Cancelled,
    /// <summary>No transaction was started (refused before any journal record).</summary>
    NotReached,
}

public enum TransactionDirection
{
    Apply,
    Restore,
    Rollback,
}

/// <summary>Per-file state reported by apply read-back and by restore.</summary>
public enum FileState
{
    Unknown,
    IoError,
    ExternalConflict,
    BaselineVerified,
    RestoredVerified,
    OutputVerified,
    NoChangeNeeded,
}

public sealed record JournalFileOutcome(string Path, FileState State, string? CurrentSha256, string ChineseNote);

/// <summary>
/// One managed target of a transaction: its baseline hash, the hash this transaction writes, and
/// the backup reference (null for an originally absent target, which restore deletes instead).
/// </summary>
public sealed record FileBaseline(string Path, bool OriginallyAbsent, string OriginalSha256, string ExpectedNewSha256, string? BackupRelativePath, string Scope);

/// <summary>
/// The persisted journal record: hashes and paths only, never file content. Files keep the write
/// order, which backup references depend on.
/// </summary>
public sealed record TransactionJournalRecord(
    int SchemaVersion,
    string TransactionId,
    string EntryId,
    string AdapterId,
    TransactionDirection Direction,
    TransactionPhase Phase,
    IReadOnlyList<FileBaseline> Files,
    string OwnerIdentity,
    string MediaEvidence,
    string ChineseSummary,
    bool ContainsSecret,
    bool CommitDurable,
    bool RestoreRecordDurable)
{
    /// <summary>The local user the record belongs to; recovery accepts only records of this user.</summary>
    public static string CurrentOwnerIdentity => Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>A new schema-1 record in phase Prepared, owned by the current user, with every flag false.</summary>
    public static TransactionJournalRecord Create(string transactionId, string entryId, string adapterId, TransactionDirection direction, IReadOnlyList<FileBaseline> files, string mediaEvidence, string chineseSummary)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ArgumentNullException.ThrowIfNull(files);
        return new TransactionJournalRecord(1, transactionId, entryId, adapterId, direction, TransactionPhase.Prepared, files.ToArray(),
            CurrentOwnerIdentity, mediaEvidence, chineseSummary, false, false, false);
    }

    /// <summary>
    /// The record in a new phase. A passed final read-back is what makes the commit durable, so
    /// finalReadBackPassed sets CommitDurable; both flags describe this step only.
    /// </summary>
    public TransactionJournalRecord WithPhase(TransactionPhase phase, bool finalReadBackPassed = false, bool restoreRecordDurable = false) =>
        this with { Phase = phase, CommitDurable = finalReadBackPassed, RestoreRecordDurable = restoreRecordDurable };
}

public interface ITransactionJournalStore
{
    /// <summary>Every record; an unreadable journal throws IOException (fail closed).</summary>
    IReadOnlyList<TransactionJournalRecord> LoadAll();

    /// <summary>The record, or null when none exists; an unreadable record throws IOException.</summary>
    TransactionJournalRecord? Load(string transactionId);

    void Save(TransactionJournalRecord record);

    /// <summary>True only when the record is exactly what the journal holds, intact; false for null.</summary>
    bool IsConfirmable(TransactionJournalRecord? record);
}

public interface ITargetPermissionGuard
{
    PermissionAssessment Assess(string targetPath, bool requireUserOnly);
}

public interface ITransactionWriteOwnership
{
    /// <summary>Exclusive control over the full paths, released on Dispose; null when not acquired.</summary>
    IDisposable? TryAcquire(IReadOnlyList<string> paths);
}
