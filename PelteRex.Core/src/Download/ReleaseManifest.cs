using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Download;

/// <summary>
/// 已签名的官方发布清单信封。JSON 名称区分大小写、不接受未知字段；缺失的字段保持 null，
/// 由 <see cref="ReleaseManifestParser"/> 逐项拒绝。
/// </summary>
public sealed class SignedReleaseManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("manifest")]
    public ReleaseManifest? Manifest { get; init; }

    [JsonPropertyName("signature")]
    public ReleaseManifestSignature? Signature { get; init; }
}

/// <summary>发布清单正文：签名覆盖的全部内容（见 <see cref="ReleaseManifestCanonicalizer"/>）。</summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("manifestId")]
    public string? ManifestId { get; init; }

    [JsonPropertyName("catalogRevision")]
    public string? CatalogRevision { get; init; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; init; }

    [JsonPropertyName("issuedDate")]
    public string? IssuedDate { get; init; }

    [JsonPropertyName("entries")]
    public List<ReleaseManifestEntry?>? Entries { get; init; }
}

/// <summary>发布清单里的一个发行物。</summary>
public sealed class ReleaseManifestEntry
{
    [JsonPropertyName("entryId")]
    public string? EntryId { get; init; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("architecture")]
    public string? Architecture { get; init; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }
}

/// <summary>发布清单签名块。</summary>
public sealed class ReleaseManifestSignature
{
    [JsonPropertyName("keyId")]
    public string? KeyId { get; init; }

    [JsonPropertyName("algorithm")]
    public string? Algorithm { get; init; }

    [JsonPropertyName("valueBase64")]
    public string? ValueBase64 { get; init; }
}

/// <summary>解析结果：成功时带信封，失败时带一条中文原因。</summary>
public sealed record ReleaseManifestParseResult(bool Ok, string Error, SignedReleaseManifest? Envelope)
{
    public static ReleaseManifestParseResult Success(SignedReleaseManifest envelope) => new(true, string.Empty, envelope);

    public static ReleaseManifestParseResult Failure(string error) => new(false, error, null);
}

/// <summary>发布清单支持的签名算法（ECDSA 签名为 IEEE P1363 的 r||s 形式）。</summary>
public static class ReleaseManifestAlgorithms
{
    public static IReadOnlyList<string> All { get; } = new[] { "ECDSA_P256_SHA256", "RSA_PSS_SHA256" };
}

/// <summary>
/// 发布清单的确定性签名载荷：签名方与校验方用同一方法从清单字段构造同样的字节，
/// 与 JSON 的空白、字段顺序无关。格式：域行 <c>PELTEREX-RELEASE-MANIFEST-V1\n</c>，
/// 之后每个字段一行 <c>名称=UTF-8字节数:值\n</c>——先 schemaVersion 与顶层字段、条目数，
/// 再按清单顺序逐条写出条目的全部字段。编码为严格 UTF-8：未配对代理项抛出
/// <see cref="EncoderFallbackException"/>，缺失字段抛出 <see cref="ArgumentException"/>。
/// </summary>
public static class ReleaseManifestCanonicalizer
{
    public const string Domain = "PELTEREX-RELEASE-MANIFEST-V1";

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static byte[] BuildPayload(ReleaseManifest manifest, int schemaVersion)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.Entries is null)
        {
            throw new ArgumentException("清单缺少 entries，无法构造签名载荷。", nameof(manifest));
        }

        var buffer = new MemoryStream();
        Append(buffer, StrictUtf8.GetBytes(Domain + "\n"));
        Field(buffer, "schemaVersion", schemaVersion.ToString(CultureInfo.InvariantCulture));
        Field(buffer, "manifestId", manifest.ManifestId);
        Field(buffer, "catalogRevision", manifest.CatalogRevision);
        Field(buffer, "publisher", manifest.Publisher);
        Field(buffer, "issuedDate", manifest.IssuedDate);
        Field(buffer, "entryCount", manifest.Entries.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var entry in manifest.Entries)
        {
            if (entry is null)
            {
                throw new ArgumentException("清单含空条目，无法构造签名载荷。", nameof(manifest));
            }

            Field(buffer, "entryId", entry.EntryId);
            Field(buffer, "fileName", entry.FileName);
            Field(buffer, "version", entry.Version);
            Field(buffer, "architecture", entry.Architecture);
            Field(buffer, "sha256", entry.Sha256);
            Field(buffer, "sizeBytes", entry.SizeBytes.ToString(CultureInfo.InvariantCulture));
        }

        return buffer.ToArray();
    }

    private static void Field(MemoryStream buffer, string name, string? value)
    {
        if (value is null)
        {
            throw new ArgumentException($"清单字段 {name} 缺失，无法构造签名载荷。", name);
        }

        var bytes = StrictUtf8.GetBytes(value);
        Append(buffer, StrictUtf8.GetBytes(name + "=" + bytes.Length.ToString(CultureInfo.InvariantCulture) + ":"));
        Append(buffer, bytes);
        buffer.WriteByte((byte)'\n');
    }

    private static void Append(MemoryStream buffer, byte[] bytes) => buffer.Write(bytes, 0, bytes.Length);
}
