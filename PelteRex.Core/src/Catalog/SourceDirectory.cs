/*
 * Plain data shapes that System.Text.Json binds to a source-directory JSON document: a top-level
 * document with revision metadata and a list of entries, each entry carrying a list of candidate
 * links with classification strings and probe results. Each property is bound to a fixed camelCase
 * JSON name through JsonPropertyName, so a C# property can be renamed freely, but editing an
 * attribute stops existing files from binding to that property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Catalog;

public sealed class SourceDirectoryDocument
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("revision")] public string Revision { get; init; } = string.Empty;
    [JsonPropertyName("observedDate")] public string ObservedDate { get; init; } = string.Empty;
    [JsonPropertyName("catalogRevision")] public string CatalogRevision { get; init; } = string.Empty;
    [JsonPropertyName("automaticArtifactFailoverEnabled")] public bool AutomaticArtifactFailoverEnabled { get; init; }
    /// <summary>
    /// Has no initializer, so a document without "entries" leaves this null; the setter lets
    /// callers replace the list after loading.
    /// </summary>
    [JsonPropertyName("entries")] public List<AgentSourceEntry> Entries { get; set; }
}
public sealed class AgentSourceEntry
{
    [JsonPropertyName("entryId")] public string EntryId { get; set; } = string.Empty;
    [JsonPropertyName("originalName")] public string OriginalName { get; set; }
    [JsonPropertyName("windowsStatus")] public string WindowsStatus { get; init; } = string.Empty;
    /// <summary>
    /// Like Entries, this stays null when the JSON omits "sourceCandidates".
    /// </summary>
    [JsonPropertyName("sourceCandidates")] public List<AgentSourceLink> SourceCandidates { get; set; }
    [JsonPropertyName("note")] public string Note { get; init; } = string.Empty;
}
public sealed class AgentSourceLink
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; init; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("kind")] public string Kind { get; init; } = string.Empty;
    [JsonPropertyName("scope")] public string Scope { get; init; } = string.Empty;
    [JsonPropertyName("operatorId")] public string OperatorId { get; init; } = string.Empty;
    [JsonPropertyName("failureDomain")] public string FailureDomain { get; init; } = string.Empty;
    /// <summary>
    /// The deserializer only overwrites properties present in the JSON, so this default and the
    /// other literal defaults below apply when the field is omitted.
    /// </summary>
    [JsonPropertyName("authority")] public string Authority { get; init; } = "FIRST_PARTY";
    [JsonPropertyName("evidenceUrl")] public string EvidenceUrl { get; set; } = string.Empty;
    [JsonPropertyName("observedDate")] public string ObservedDate { get; init; } = string.Empty;
    [JsonPropertyName("probeStatus")] public string ProbeStatus { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so that "no HTTP status recorded" stays distinct from a numeric status.
    /// </summary>
    [JsonPropertyName("probeHttpStatus")] public int? ProbeHttpStatus { get; set; }
    [JsonPropertyName("audienceRole")] public string AudienceRole { get; init; } = "UPSTREAM_REFERENCE";
    [JsonPropertyName("mainlandNoVpnStatus")] public string MainlandNoVpnStatus { get; init; } = "NOT_RUN";
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("note")] public string Note { get; init; } = string.Empty;
}
