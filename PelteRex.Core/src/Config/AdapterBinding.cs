using System.Text.Json;

namespace PelteRex.Core.Config;

/// <summary>
/// Declaration for one external-product adapter (one product × version range × scope).
/// An adapter must declare:
///   - which fields it owns (Reset/Get/Set scope)
///   - which fields it DOES NOT touch (Preserved area)
///   - all candidate config-file paths
///   - stop / start / validate / rollback actions
///   - backup adaptation (which fields participate)
///   - diagnostic snapshot adaptation
/// Adding a new product/version is one new adapter implementation file;
/// the recall engine and the UImap format remain unchanged.
/// </summary>
public sealed record AdapterBinding(
    string AdapterId,            // unique within the agent e.g. "codex-cli.config.v1"
    string ProductId,            // e.g. "codex-cli"
    string ProductBranch,        // e.g. "4.x-current"
    string VersionMinimum,
    string VersionMaximum,       // inclusive
    string WindowsArchitecture,  // "x64"
    ConfigScope Scope,
    string NativeFormat,         // human-readable e.g. "TOML"
    IReadOnlyList<string> OwnedFields,    // e.g. "model", "profiles.<name>.model", "service_tiers.<tier>"
    IReadOnlyList<string> PreservedAreas, // e.g. "credentials", "unknown_fields", "profile_overrides"
    RestartRequirement Restart,
    string OfficialSourceDate,
    AdapterEvidenceStatus EvidenceStatus)
{
    /// <summary>
    /// Real writes are only allowed for verified evidence with a declared version range,
    /// architecture and at least one owned field.
    /// </summary>
    public bool AllowsRealWrite =>
        EvidenceStatus == AdapterEvidenceStatus.Verified
        && VersionMinimum.Length > 0
        && VersionMaximum.Length > 0
        && WindowsArchitecture.Length > 0
        && OwnedFields.Count > 0;
}
