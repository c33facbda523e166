using PelteRex.Core.Status;

namespace PelteRex.Core.Flow;

/// <summary>
/// One page of the unified guided flow.
/// </summary>
public sealed record FlowState(
    FlowStep Step,
    string Heading,
    string Body,
    IReadOnlyList<string> NextSteps,
    IReadOnlyList<string> BlockedReasons,
    string? SelectedEntryId,
    string? SelectedAgentName,
    bool CanPrepareAgent,
    bool CanConfigureService,
    bool CanPreview,
    bool CanApply,
    FailureExplanation? Failure,
    UsageStatusReport? Usage);
