namespace PelteRex.Core.Config;

/// <summary>Outcome of one config apply or restore, as reported to the flows.</summary>
public enum ApplyOutcomeKind
{
    ConfigWritten,
    ConfigRestored,
    PartialConflict,
    RecoveryRequired,
    ConflictDetected,
    BlockedByMediaIdentity,
    BlockedBySafetyCheck,
    AdapterUncertain,
    Failed,
    Cancelled,
    NotImplementedBlocked,
}

/// <summary>Where a native config file lives: the current user's profile or a project folder.</summary>
public enum ConfigScope
{
    User,
    Project,
}

/// <summary>Whether the target Agent must be restarted to load a written config.</summary>
public enum RestartRequirement
{
    Unknown,
    RequiresRestart,
    NoRestart,
}

/// <summary>Evidence state of an adapter binding; only Verified allows real writes.</summary>
public enum AdapterEvidenceStatus
{
    Unverified,
    Verified,
}

/// <summary>Kind of value a mapping writes into a native field.</summary>
public enum MappingValueKind
{
    Secret,
    NonSecret,
    Fixed,
}

/// <summary>Readiness ladder of one catalog entry's adapter, lowest first.</summary>
public enum AdapterReadinessState
{
    NotDocumented,
    NotVerified,
    ResearchSnapshot,
    FixtureNotReady,
    FixtureReady,
    RealWriteNotReady,
    RealWriteReady,
}
