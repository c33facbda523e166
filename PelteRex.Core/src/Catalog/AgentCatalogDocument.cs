/*
 * Describes the shape of the frozen read-only catalog JSON and holds the identity values that
 * other code checks catalog data against. AgentSourceDirectory validation compares a source
 * directory with CatalogContract's expected revision, its item count of 22 and the fixed order of
 * original names. The remaining Expected constants are plain values with no logic attached.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Catalog;

/// <summary>冻结 22 条目的只读目录文档。</summary>
public sealed class AgentCatalogDocument
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("documentId")]
    public string DocumentId { get; init; } = string.Empty;

    [JsonPropertyName("date")]
    public string Date { get; init; } = string.Empty;

    [JsonPropertyName("sourcePath")]
    public string SourcePath { get; init; } = string.Empty;

    [JsonPropertyName("sourceSha256")]
    public string SourceSha256 { get; init; } = string.Empty;

    [JsonPropertyName("scope")]
    public string Scope { get; init; } = string.Empty;

    [JsonPropertyName("sources")]
    public Dictionary<string, CatalogSource> Sources { get; init; } = new(StringComparer.Ordinal);

    [JsonPropertyName("sourceCount")]
    public int SourceCount { get; init; }

    [JsonPropertyName("itemCount")]
    public int ItemCount { get; init; }

    [JsonPropertyName("entries")]
    public List<AgentCatalogEntry> Entries { get; init; } = new();

    [JsonPropertyName("catalogRevision")]
    public string CatalogRevision { get; init; } = string.Empty;

    /// <summary>
    /// JSON properties that match no member are collected here under their JSON names, so they are
    /// kept rather than dropped. The value stays null when the input has no such properties.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>只表示内部只读目录身份校验，不代表用户授权。</summary>
public static class CatalogContract
{
    public const string ExpectedRevision = "PELTEREX-CATALOG-20261001-05";
    public const int ExpectedItemCount = 22;
    public const string ExpectedSha256 = "7b3047bcc6e168d6d2af3940badb2c87f2133d64491215046decc4d0cb5cf84e";
    public const int ExpectedSchemaVersion = 2;
    public static readonly string[] AllowedRuntimeStates = { "NOT_RUN", "NOT_VERIFIED" };
    /// <summary>
    /// Position i must hold the originalName of the entry with id CAT-(i+1); for example, index 0
    /// pairs with CAT-01. Its 22 names match ExpectedItemCount.
    /// </summary>
    public static readonly string[] OriginalNameOrder =
    {
        "Meta AI","ChatGPT","豆包","DeepSeek","通义千问","Midjourney","Claude","Grok",
        "即梦","扣子","Stability","Gemini","workbuddy","可灵","Sora",
        "Adobe Firefly","Kimi","文心一言","Ollama","OpenClaw","元宝","智谱清言",
    };
}
