using System.Text.Json.Serialization;

namespace PelteRex.Core.Catalog;

/// <summary>
/// One of the 22 frozen catalog entries. The nested parts start as null, so a part missing from
/// the JSON stays null and CatalogStartup reports it.
/// </summary>
public sealed class AgentCatalogEntry
{
    /// <summary>
    /// The strings default to empty, so a property missing from the JSON fails the Required checks
    /// instead of staying null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("originalName")] public string OriginalName { get; init; } = string.Empty;
    [JsonPropertyName("productIdentity")] public string ProductIdentity { get; init; } = string.Empty;
    [JsonPropertyName("officialAccess")] public string OfficialAccess { get; init; } = string.Empty;
    [JsonPropertyName("distributionPermission")] public string DistributionPermission { get; init; } = string.Empty;
    [JsonPropertyName("honestStatusText")] public string HonestStatusText { get; init; } = string.Empty;
    /// <summary>
    /// A missing sourceIds gives an empty list, and an explicit null gives null. The validator
    /// reports both.
    /// </summary>
    [JsonPropertyName("sourceIds")] public List<string> SourceIds { get; init; } = new();
    [JsonPropertyName("windowsArtifact")] public CatalogWindowsArtifact WindowsArtifact { get; init; } = null!;
    [JsonPropertyName("regionalAvailability")] public CatalogRegionalAvailability RegionalAvailability { get; init; } = null!;
    [JsonPropertyName("thirdPartyConfiguration")] public CatalogThirdPartyConfiguration ThirdPartyConfiguration { get; init; } = null!;
    [JsonPropertyName("runtime")] public CatalogRuntimeStatus Runtime { get; init; } = null!;
    [JsonPropertyName("officialPolicyGate")] public CatalogOfficialPolicyGate OfficialPolicyGate { get; init; } = null!;
}

/// <summary>Windows 发行物。只有 status 为 FROZEN 且版本、架构、下载地址齐全时才算冻结。</summary>
public sealed class CatalogWindowsArtifact
{
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("architecture")] public string? Architecture { get; init; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; init; }

    /// <summary>
    /// The computed property is kept out of the JSON. The status comparison is ordinal, so "frozen"
    /// is not frozen, and whitespace-only fields count as missing.
    /// </summary>
    [JsonIgnore]
    public bool IsFrozen => Status == "FROZEN"
        && !string.IsNullOrWhiteSpace(Version)
        && !string.IsNullOrWhiteSpace(Architecture)
        && !string.IsNullOrWhiteSpace(DownloadUrl);
}

public sealed class CatalogRegionalAvailability
{
    [JsonPropertyName("observedDate")] public string ObservedDate { get; init; } = string.Empty;
}

public sealed class CatalogThirdPartyConfiguration
{
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
}

/// <summary>运行结果；值只能是 CatalogContract.AllowedRuntimeStates 之一。</summary>
public sealed class CatalogRuntimeStatus
{
    [JsonPropertyName("alpha")] public string Alpha { get; init; } = string.Empty;
    [JsonPropertyName("mainlandNoVpn")] public string MainlandNoVpn { get; init; } = string.Empty;
}

public sealed class CatalogOfficialPolicyGate
{
    /// <summary>
    /// An absent presetDisabled reads as false.
    /// </summary>
    [JsonPropertyName("presetDisabled")] public bool PresetDisabled { get; init; }
}

/// <summary>目录里的一个官方来源记录，按来源 id 存放在 AgentCatalogDocument.Sources 中。</summary>
public sealed class CatalogSource
{
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; init; } = string.Empty;
    [JsonPropertyName("publisherType")] public string PublisherType { get; init; } = string.Empty;
    [JsonPropertyName("retrievalMethod")] public string RetrievalMethod { get; init; } = string.Empty;
    [JsonPropertyName("observedDate")] public string ObservedDate { get; init; } = string.Empty;
    [JsonPropertyName("limitation")] public string Limitation { get; init; } = string.Empty;
}

/// <summary>某条目的一个来源，供界面与官方入口使用。</summary>
public sealed record DownloadSourceRecord(
    string SourceId,
    string Title,
    string Url,
    string PublisherType,
    string RetrievalMethod,
    string ObservedDate,
    string Limitation)
{
    public bool IsHttps => Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}

/// <summary>产品形态（由目录文字推断）。</summary>
public enum AgentProductForm
{
    Unknown,
    Web,
    DesktopApp,
    Cli,
    LocalService,
}

/// <summary>Windows 发行形式。</summary>
public enum WindowsDistributionForm
{
    NotFrozen,
    Installer,
    Portable,
    WebOnly,
}
