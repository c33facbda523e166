/*
 * Holds the evidence for one frozen catalog entry and the permission flags derived from its status
 * and licence evidence, plus the result of validating such a record. The flags are computed rather
 * than stored, so they always follow the current field values.
 */
using System.Text.Json.Serialization;
using PelteRex.Core.Config;

namespace PelteRex.Core.Agents;

public sealed record AgentFreezeRecord(
    string CatalogEntryId,
    string ProductId,
    string OriginalName,
    string CatalogRevision,
    string ExactVersion,
    string WindowsArchitecture,
    string LegalDownloadSourceUrl,
    string LegalDownloadSourcePublisher,
    string LegalDownloadSourceObservedDate,
    EvidenceState LicenseVerified,
    string LicenseNote,
    bool RedistributionPermitted,
    string NativeConfigPath,
    IReadOnlyList<string> ConfigFields,
    string ConfigFormat,
    RestartRequirement Restart,
    EvidenceState ThirdPartyConfigDocumented,
    AlphaPolicyState AlphaPolicy,
    string AlphaPolicyReference,
    RegionalAdmissionState RegionalAdmission,
    string OfficialRulesAndRegionalConditions,
    string EvidenceDate,
    string AdapterEvidenceReference,
    IReadOnlyList<string> UnverifiedItems,
    IReadOnlyList<string> SourceIds,
    FreezeStatus Status,
    string Notes)
{
    /// <summary>
    /// Derived flags are left out of JSON, so a loaded record gets them from Status and licence
    /// evidence, never from stored values.
    /// </summary>
    [JsonIgnore]
    public bool AllowsAdapterFixture => Status is FreezeStatus.ReadyForAdapterFixture or FreezeStatus.VerifiedForWrite;

    /// <summary>
    /// Stricter than the fixture flag: ReadyForAdapterFixture alone gives false.
    /// </summary>
    [JsonIgnore]
    public bool AllowsRealWrite => Status == FreezeStatus.VerifiedForWrite;

    /// <summary>
    /// Both conditions must hold, e.g. RedistributionPermitted true with an unverified licence
    /// gives false.
    /// </summary>
    [JsonIgnore]
    public bool AllowsRedistribution => RedistributionPermitted && LicenseVerified == EvidenceState.Verified;
}

public sealed record FreezeValidationResult(bool Ok, IReadOnlyList<string> Problems)
{
    /// <summary>
    /// When Ok, Problems is ignored and a fixed pass message is returned; otherwise problems are
    /// joined with a full-width semicolon.
    /// </summary>
    public string Summary => Ok ? "冻结记录通过校验。" : string.Join("；", Problems);
}
