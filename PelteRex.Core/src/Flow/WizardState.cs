/*
 * Immutable snapshot of one wizard step's display text, mode, preview and last outcome, with flags
 * saying which user actions are currently allowed.
 */
using PelteRex.Core.Config;

namespace PelteRex.Core.Flow;

public sealed record WizardState(
    WizardStep Step,
    string Heading,
    string Body,
    IReadOnlyList<string> NextSteps,
    IReadOnlyList<string> BlockedReasons,
    bool MockMode,
    string ModeLabel,
    string? TransactionId,
    ConfigPreview? Preview,
    ApplyOutcomeKind? LastOutcome,
    string? LastMessage,
    bool CanImportKey,
    bool CanPreview,
    bool CanApply,
    bool CanRestore,
    bool CanCancel)
{
    /// <summary>
    /// Derived from Step rather than stored, so it can never disagree with Step.
    /// </summary>
    public bool Blocked => Step == WizardStep.Blocked;
}
