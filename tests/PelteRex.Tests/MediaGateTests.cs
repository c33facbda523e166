/*
 * Table-driven checks of how each media identity outcome maps to the new-action gate and to
 * recovery authorization. The first theory fixes an open transaction and no live session, and no
 * row in it permits resuming an apply or modifying committed targets. The second theory shows that
 * a live session unlocks rollback-only recovery for an ambiguous medium but not for a copy, and
 * that no open transaction gives NoOpenTransaction.
 */
using PelteRex.Core.Media;
using Xunit;

namespace PelteRex.Tests;

public sealed class MediaGateTests
{
    /// <summary>
    /// Only the outcome varies; the evidence and label are fixed placeholders.
    /// </summary>
    private static MediaIdentityResult Identity(MediaIdentityOutcome outcome) =>
        new(outcome, "TEST-EVIDENCE", "测试介质", "2026-12-13");

    [Theory]
    [InlineData(MediaIdentityOutcome.ConfirmedOriginal, true, RestrictedActionGate.AllowConfirmed, RecoveryMode.WritableRecovery)]
    [InlineData(MediaIdentityOutcome.LocationChangeIdConfirmed, true, RestrictedActionGate.AllowConfirmed, RecoveryMode.WritableRecovery)]
    [InlineData(MediaIdentityOutcome.ConfirmedAuthorizedReplacement, true, RestrictedActionGate.AllowConfirmed, RecoveryMode.WritableRecovery)]
    [InlineData(MediaIdentityOutcome.Absent, false, RestrictedActionGate.DenyAmbiguous, RecoveryMode.ReadOnlyRecoveryRequired)]
    [InlineData(MediaIdentityOutcome.Ambiguous, false, RestrictedActionGate.DenyAmbiguous, RecoveryMode.ReadOnlyRecoveryRequired)]
    [InlineData(MediaIdentityOutcome.UnauthorizedCopyHashMismatch, false, RestrictedActionGate.DenyCopy, RecoveryMode.DenyAllMutatingRecovery)]
    [InlineData(MediaIdentityOutcome.UnauthorizedCopySevereQuorum, false, RestrictedActionGate.DenyCopy, RecoveryMode.DenyAllMutatingRecovery)]
    public void GateAndRecoveryFollowEachMediaOutcome(MediaIdentityOutcome outcome, bool allowed, string reasonCode, RecoveryMode mode)
    {
        var identity = Identity(outcome);

        // The new-action gate and the recovery policy are decided independently from the same
        // identity.
        var gate = RestrictedActionGate.DecideForNewActions(identity);
        var recovery = RecoveryAuthorizationPolicy.Decide(identity, hasOpenTransaction: true, liveSessionConfirmedOriginalMedia: false);

        Assert.Equal(allowed, gate.Allowed);
        Assert.Equal(reasonCode, gate.ReasonCode);
        Assert.Equal(mode, recovery.Mode);
        // In these rows, MayWriteRecovery follows the gate's allowance exactly: confirmed outcomes
        // may write, while absent, ambiguous and copy outcomes may not.
        Assert.Equal(allowed, recovery.MayWriteRecovery);
        Assert.False(recovery.MayResumeApply);
        Assert.False(recovery.MayModifyCommittedTargets);
    }

    [Theory]
    [InlineData(MediaIdentityOutcome.Ambiguous, true, true, RecoveryMode.RollbackOnlyLiveSession)]
    [InlineData(MediaIdentityOutcome.UnauthorizedCopyHashMismatch, true, true, RecoveryMode.DenyAllMutatingRecovery)]
    [InlineData(MediaIdentityOutcome.ConfirmedOriginal, false, false, RecoveryMode.NoOpenTransaction)]
    public void LiveSessionUnlocksRollbackOnlyAndNeverForACopy(MediaIdentityOutcome outcome, bool hasOpenTransaction, bool liveSession, RecoveryMode mode)
    {
        var recovery = RecoveryAuthorizationPolicy.Decide(Identity(outcome), hasOpenTransaction, liveSession);

        Assert.Equal(mode, recovery.Mode);
        // Writing recovery is permitted only in the RollbackOnlyLiveSession mode, which a copy
        // does not reach even with a live session.
        Assert.Equal(mode == RecoveryMode.RollbackOnlyLiveSession, recovery.MayWriteRecovery);
        Assert.False(recovery.MayResumeApply);
    }
}
