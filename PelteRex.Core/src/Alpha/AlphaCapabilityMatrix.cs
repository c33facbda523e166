/*
 * Records service-level facts and per-agent evidence flags for Alpha; the matrix counts the agents
 * and how many of them have at least one flag set.
 */
namespace PelteRex.Core.Alpha;

/// <summary>
/// Generic Alpha capability axes.
/// </summary>
public sealed record AlphaCapabilityMatrix(
    AlphaServiceFacts Service,
    IReadOnlyList<AgentAlphaCapability> Agents)
{
    public int AgentCount => Agents.Count;
    public int AchievedAgentCount => Agents.Count(agent => agent.AnyAchieved);
}

public sealed record AlphaServiceFacts(
    bool ModelListed,
    bool ProtocolLiveVerified,
    bool BillingObserved,
    string EvidenceReference,
    string ObservedAt,
    string StatusReason);

public sealed record AgentAlphaCapability(
    string EntryId,
    string OriginalName,
    bool NativeConfigAdapterImplemented,
    bool ConfigWritten,
    bool ConfigReadBack,
    bool AgentLoaded,
    bool RequestSucceeded,
    bool MainlandNoVpnVerified,
    string EvidenceReference,
    string ObservedAt,
    string StatusReason)
{
    /// <summary>
    /// True when any of the six flags is set; the evidence reference, timestamp and reason strings
    /// do not count.
    /// </summary>
    public bool AnyAchieved =>
        NativeConfigAdapterImplemented ||
        ConfigWritten ||
        ConfigReadBack ||
        AgentLoaded ||
        RequestSucceeded ||
        MainlandNoVpnVerified;
}
