namespace PelteRex.Core.Flow;

/// <summary>Pages of the novice flow, in the order NoviceFlow walks them.</summary>
public enum FlowStep
{
    Welcome,
    ChooseAgent,
    PrepareAgent,
    ConfigureService,
    Preview,
    Complete,
    Failure,
    Recovery,
}

/// <summary>Steps of the config wizard.</summary>
public enum WizardStep
{
    Idle,
    TargetSelected,
    DraftReady,
    PreviewReady,
    Applied,
    Restored,
    Cancelled,
    Blocked,
}

/// <summary>Failure categories explained by FailureExplanation.</summary>
public enum FailureReason
{
    Unknown,
    Network,
    PackageIdentity,
    Permission,
    Version,
    ConfigConflict,
    ServiceAuthOrQuota,
    MediaIdentity,
    Recovery,
}
