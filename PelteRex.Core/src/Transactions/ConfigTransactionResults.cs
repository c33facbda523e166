/*
 * Records carrying the outcome of applying, restoring or abandoning a config transaction, or the
 * status of an open one, each with a Chinese message and the files or materials involved.
 */
using PelteRex.Core.Config;
using PelteRex.Core.Media;

namespace PelteRex.Core.Transactions;

public sealed record ConfigApplyResult(
    ApplyOutcomeKind Kind,
    string TransactionId,
    IReadOnlyList<JournalFileOutcome> Files,
    string ChineseMessage,
    TransactionPhase AggregatePhase)
{
    /// <summary>
    /// True only when Kind is ConfigWritten; any other outcome reads false.
    /// </summary>
    public bool IsConfigWritten => Kind == ApplyOutcomeKind.ConfigWritten;
    /// <summary>
    /// Starts as an empty array unless set at creation, so it is not null by default.
    /// </summary>
    public IReadOnlyList<string> RetainedMaterials { get; init; } = Array.Empty<string>();
}

public sealed record ConfigRestoreResult(
    ApplyOutcomeKind Kind,
    string TransactionId,
    TransactionPhase AggregatePhase,
    IReadOnlyList<JournalFileOutcome> Files,
    string ChineseMessage,
    IReadOnlyList<string> RetainedMaterials)
{
    /// <summary>
    /// True only for the ConfigRestored kind.
    /// </summary>
    public bool IsConfigRestored => Kind == ApplyOutcomeKind.ConfigRestored;
}

public sealed record SafeAbandonResult(
    bool Closed,
    string ChineseMessage,
    IReadOnlyList<string> CleanedMaterials,
    IReadOnlyList<string> RetainedMaterials);

public sealed record OpenTransactionStatus(
    string TransactionId,
    TransactionPhase Phase,
    RecoveryDecision Decision,
    IReadOnlyList<string> TargetPaths,
    string ChineseMessage);
