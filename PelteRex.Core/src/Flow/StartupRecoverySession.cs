using PelteRex.Core.Config;
using PelteRex.Core.Media;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Flow;

/// <summary>
/// Surfaces unfinished standalone-ledger transactions at application startup and
/// resolves a listed one only through the engine's restore path, after the user
/// confirmed it and only while mutation is available.
/// </summary>
public sealed class StartupRecoverySession
{
    private readonly ConfigTransactionEngine _engine;
    private readonly Func<MediaIdentityResult> _identityRecheck;
    private readonly bool _mutationAvailable;

    public StartupRecoverySession(
        ConfigTransactionEngine engine,
        Func<MediaIdentityResult> identityRecheck,
        bool mutationAvailable = true)
    {
        _engine = engine;
        _identityRecheck = identityRecheck;
        _mutationAvailable = mutationAvailable;
    }

    /// <summary>
    /// While false, <see cref="Restore"/> is blocked and writes nothing.
    /// </summary>
    public bool MutationAvailable => _mutationAvailable;

    /// <summary>
    /// The explicit startup scan: unfinished standalone-ledger transactions surface
    /// here; a journal that cannot be read surfaces as a single read-only entry.
    /// </summary>
    public IReadOnlyList<OpenTransactionStatus> Scan()
    {
        try
        {
            // The identity is rechecked on every scan, not cached at construction.
            return _engine.ScanOnStartup(
                _identityRecheck(),
                liveSessionConfirmedOriginalMedia: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return
            [
                new OpenTransactionStatus(
                    "UNCONFIRMABLE-JOURNAL",
                    TransactionPhase.RecoveryRequired,
                    new RecoveryDecision(
                        RecoveryMode.ReadOnlyRecoveryRequired,
                        MayWriteRecovery: false,
                        MaySafeAbandon: false,
                        MayCloseTransaction: false,
                        MayResumeApply: false,
                        MayModifyCommittedTargets: false,
                        ReasonCode: "JOURNAL_UNCONFIRMABLE",
                        ChineseMessage: "持久事务日志不可确认，保持只读并保留材料。"),
                    [],
                    "持久事务日志不可确认，全部新写入与清理已阻断。"),
            ];
        }
    }

    /// <summary>
    /// Resolves a listed unfinished transaction through the engine's restore path.
    /// </summary>
    public ConfigRestoreResult Restore(string transactionId, bool userConfirmed)
    {
        // The recheck runs before any guard, so it happens even on calls that are then blocked.
        var identity = _identityRecheck();
        // Checks run in a fixed order: mutation availability, the placeholder entry, user
        // confirmation, then presence in a fresh scan. Each refusal returns without writing.
        if (!_mutationAvailable)
        {
            return new ConfigRestoreResult(
                ApplyOutcomeKind.BlockedBySafetyCheck,
                transactionId,
                TransactionPhase.RecoveryRequired,
                [],
                "尚无已验证的恢复适配器与写入占用，保持只读并保留材料。", []);
        }

        // The placeholder entry produced by Scan never reaches the engine.
        if (transactionId == "UNCONFIRMABLE-JOURNAL")
        {
            return new ConfigRestoreResult(
                ApplyOutcomeKind.RecoveryRequired,
                transactionId,
                TransactionPhase.RecoveryRequired,
                [],
                "日志不可确认，未执行恢复或清理。", []);
        }

        var decision = RecoveryAuthorizationPolicy.Decide(identity, hasOpenTransaction: true, liveSessionConfirmedOriginalMedia: false);
        if (!userConfirmed)
        {
            return new ConfigRestoreResult(
                ApplyOutcomeKind.BlockedBySafetyCheck,
                transactionId,
                TransactionPhase.RecoveryRequired,
                [],
                "恢复尚未确认，未执行写入。", []);
        }

        // A fresh scan just before restoring means only an ID still listed as unfinished is passed
        // on. A stale or unknown ID writes nothing.
        var scan = _engine.ScanOnStartup(identity, liveSessionConfirmedOriginalMedia: false);
        if (!scan.Any(item => item.TransactionId == transactionId))
        {
            return new ConfigRestoreResult(
                ApplyOutcomeKind.BlockedBySafetyCheck,
                transactionId,
                TransactionPhase.RecoveryRequired,
                [],
                "没有该未完成事务，未执行写入。", []);
        }

        return _engine.Restore(transactionId, decision);
    }
}
