/*
 * Turns signed release manifest JSON into a SignedReleaseManifest envelope and checks publisher
 * signatures over caller-built payload bytes. Parse deserializes with strict options, then
 * validates the envelope, the signature block, the top-level fields and each entry in that order.
 * It returns the first problem as a failure result instead of throwing. InspectField groups the
 * null, control-character and surrogate tests that every required text field goes through.
 * TryVerifySignature is independent of Parse, so a successful parse establishes only the
 * document's shape, not its authenticity.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Download;

/// <summary>
/// 发布清单的严格解析与签名校验。
///
/// <para><b>按拒绝处理的情形</b>：不支持的 <c>schemaVersion</c>；缺少签名块或签名块缺项；
/// 签名算法不在支持列表里；JSON 无法解析（含未知字段）；顶层/发布者/条目里任何必备字段缺失；
/// 发行物哈希不是 64 位十六进制；<c>sizeBytes</c> 为负；字符串字段含控制字符（换行/回车等）；
/// 字符串字段含未配对的 UTF-16 代理项；同一清单里 <c>entryId</c> 重复（无法确定以哪一条为准）。
/// 拒绝的结果是「按失败处理」而不是程序故障。</para>
///
/// <para><b>未知字段会被拒绝</b>：反序列化使用 <c>UnmappedMemberHandling = Disallow</c>，
/// 清单里出现本实现不认识的字段时直接得到「JSON 无法解析」，不会被默默忽略。</para>
/// </summary>
public static class ReleaseManifestParser
{
    /// <summary>
    /// Names must match in exact case, and comments or trailing commas are rejected, so each
    /// document has only one accepted spelling; this shared instance is never modified after
    /// creation.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static ReleaseManifestParseResult Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return ReleaseManifestParseResult.Failure("清单内容为空");
        }

        SignedReleaseManifest? envelope;
        try
        {
            // A JSON literal null deserializes to a null envelope, which the following check
            // reports as a missing manifest body.
            envelope = JsonSerializer.Deserialize<SignedReleaseManifest>(json, Options);
        }
        catch (JsonException ex)
        {
            return ReleaseManifestParseResult.Failure("JSON 无法解析（" + ex.Message + "）");
        }

        if (envelope?.Manifest is null)
        {
            return ReleaseManifestParseResult.Failure("缺少 manifest 正文");
        }

        // The schema version is checked only after the body is known to exist; any value other
        // than 1 is refused.
        if (envelope.SchemaVersion != 1)
        {
            return ReleaseManifestParseResult.Failure(
                $"不支持的清单版本 schemaVersion={envelope.SchemaVersion}（本实现只支持 1）");
        }

        if (envelope.Signature is null)
        {
            return ReleaseManifestParseResult.Failure("缺少 signature 签名块");
        }

        if (string.IsNullOrWhiteSpace(envelope.Signature.KeyId))
        {
            return ReleaseManifestParseResult.Failure("签名块缺少 keyId");
        }

        // The algorithm must appear in ReleaseManifestAlgorithms.All under ordinal comparison, so
        // a name that differs only in case is refused.
        if (!ReleaseManifestAlgorithms.All.Contains(envelope.Signature.Algorithm, StringComparer.Ordinal))
        {
            return ReleaseManifestParseResult.Failure("不支持的签名算法 " + envelope.Signature.Algorithm);
        }

        if (string.IsNullOrWhiteSpace(envelope.Signature.ValueBase64))
        {
            return ReleaseManifestParseResult.Failure("签名块缺少签名值");
        }

        var manifest = envelope.Manifest;
        if (string.IsNullOrWhiteSpace(manifest.CatalogRevision))
        {
            return ReleaseManifestParseResult.Failure("清单缺少 catalogRevision");
        }

        if (string.IsNullOrWhiteSpace(manifest.Publisher))
        {
            return ReleaseManifestParseResult.Failure("清单缺少 publisher");
        }

        if (manifest.Entries is null)
        {
            return ReleaseManifestParseResult.Failure("清单缺少 entries 数组（为 null）");
        }

        // An empty entries array is refused too, so every successful parse carries at least one
        // entry to search.
        if (manifest.Entries.Count == 0)
        {
            return ReleaseManifestParseResult.Failure("清单没有任何发行物条目");
        }

        // manifestId and issuedDate get their null, control-character and surrogate checks only in
        // this loop, while catalogRevision and publisher were already required to be non-blank
        // above.
        var topFields = new[]
        {
            (Name: "manifestId", manifest.ManifestId),
            (Name: "catalogRevision", manifest.CatalogRevision),
            (Name: "publisher", manifest.Publisher),
            (Name: "issuedDate", manifest.IssuedDate),
        };
        foreach (var (name, value) in topFields)
        {
            var fieldError = InspectField(name, value);
            if (fieldError is not null)
            {
                return ReleaseManifestParseResult.Failure(fieldError);
            }
        }

        // The set uses ordinal comparison, so the ids A1 and a1 may coexist, while a second A1 is
        // refused.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in manifest.Entries)
        {
            if (entry is null)
            {
                return ReleaseManifestParseResult.Failure("清单存在空条目（null）");
            }

            if (string.IsNullOrWhiteSpace(entry.EntryId))
            {
                return ReleaseManifestParseResult.Failure("存在缺少 entryId 的条目");
            }

            // Duplicates are detected before the entry's other fields are examined, so a repeated
            // id is reported even when that entry's hash is also malformed.
            if (!seenIds.Add(entry.EntryId))
            {
                return ReleaseManifestParseResult.Failure(
                    "清单里 entryId " + entry.EntryId + " 重复，无法确定以哪一条为准");
            }

            if (!IsSha256Hex(entry.Sha256))
            {
                return ReleaseManifestParseResult.Failure("条目 " + entry.EntryId + " 的 sha256 不是 64 位十六进制");
            }

            // Zero is an accepted size; only negative values fail.
            if (entry.SizeBytes < 0)
            {
                return ReleaseManifestParseResult.Failure("条目 " + entry.EntryId + " 的 sizeBytes 为负");
            }

            // entryId is rechecked here for control characters and surrogates. fileName, version
            // and architecture must be non-null but may be empty, because InspectField does not
            // test for blank text.
            var entryFields = new[]
            {
                (Name: "entryId", entry.EntryId),
                (Name: "fileName", entry.FileName),
                (Name: "version", entry.Version),
                (Name: "architecture", entry.Architecture),
            };
            foreach (var (name, value) in entryFields)
            {
                var fieldError = InspectField(name, value, entry.EntryId);
                if (fieldError is not null)
                {
                    return ReleaseManifestParseResult.Failure(fieldError);
                }
            }
        }

        return ReleaseManifestParseResult.Success(envelope);
    }

    /// <summary>
    /// 统一核对一个必备文本字段：为 null、含控制字符或含未配对代理项时返回拒绝原因，否则返回 <c>null</c>。
    /// </summary>
    /// <param name="name">该字段的成员名（如 <c>manifestId</c>），仅用于错误文案。</param>
    /// <param name="value">字段值。</param>
    /// <param name="entryId">所属发行物条目标识，顶层字段传 <c>null</c>（错误文案含两种措辞）。</param>
    private static string? InspectField(string name, string? value, string? entryId = null)
    {
        // With name version and entryId e1, the message names entry e1's version field; with no
        // entryId, it uses the top-level manifest wording.
        var owner = entryId is null ? "清单字段 " + name : "条目 " + entryId + " 的 " + name;
        if (value is null)
        {
            return owner + " 为 null，已拒绝";
        }

        if (ContainsControlCharacters(value))
        {
            return owner + " 含控制字符（换行/回车等），已拒绝";
        }

        if (HasUnpairedSurrogate(value))
        {
            return owner + " 含未配对的代理项字符，已拒绝";
        }

        return null;
    }

    /// <summary>检测清单文本字段中是否含控制字符；<c>null</c> 视为不含。</summary>
    public static bool ContainsControlCharacters(string? value) =>
        value is not null && value.Any(char.IsControl);

    /// <summary>检测字符串里是否有「落单的代理项」：UTF-16 中高代理项必须紧跟低代理项，
    /// 孤立的高代理项或低代理项都算落单；<c>null</c> 视为没有。</summary>
    public static bool HasUnpairedSurrogate(string? value)
    {
        if (value is null)
        {
            return false;
        }

        // Walks the UTF-16 code units. A low surrogate on its own, or a high surrogate not
        // followed by a low one, counts as unpaired, while a valid pair moves the index past both
        // units. For example, high, low, high fails on the last unit because nothing follows it.
        for (var i = 0; i < value.Length; i++)
        {
            if (!char.IsSurrogate(value[i]))
            {
                continue;
            }

            if (!char.IsHighSurrogate(value[i]))
            {
                return true;
            }

            if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
            {
                return true;
            }

            i++;
        }

        return false;
    }

    /// <summary>
    /// Requires exactly 64 characters, each a hex digit in either case; null or any other length
    /// fails the pattern before the digits are examined.
    /// </summary>
    public static bool IsSha256Hex(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// 用发布者公钥核对发布清单的签名。公钥不合法、算法不支持、核对出错一律返回失败，
    /// 绝不抛出异常把一份被拒绝的清单变成运行时故障。
    /// </summary>
    public static bool TryVerifySignature(PublisherKey key, byte[] payload, byte[] signature, out string? error)
    {
        ArgumentNullException.ThrowIfNull(key);

        error = null;

        byte[] spki;
        try
        {
            // The stored key text is decoded on every call, so a malformed key in the trust store
            // shows up as a false result with a message instead of an exception.
            spki = Convert.FromBase64String(key.PublicKeySpkiBase64);
        }
        catch (FormatException)
        {
            error = "发布者公钥不是合法 Base64";
            return false;
        }

        try
        {
            switch (key.Algorithm)
            {
                // Each case creates a fresh key object that is disposed after a single
                // verification, so no key state is shared between calls.
                case "ECDSA_P256_SHA256":
                    using (var ecdsa = ECDsa.Create())
                    {
                        ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
                        // VerifyData hashes the payload with SHA-256 itself. A false return leaves
                        // error null, which the caller treats as a content mismatch.
                        return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
                    }
                case "RSA_PSS_SHA256":
                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportSubjectPublicKeyInfo(spki, out _);
                        // RSA verification uses PSS padding with SHA-256; the key size comes from
                        // whatever public key was imported.
                        return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                    }
                // Reached when the stored key's algorithm is neither of the two handled names;
                // this depends only on the trust-store key, not on the manifest's declared
                // algorithm.
                default:
                    error = "不支持的签名算法 " + key.Algorithm;
                    return false;
            }
        }
        catch (CryptographicException ex)
        {
            // 不把异常消息原文抛出去：它可能附带密钥材料或内部路径。
            error = "公钥导入失败（" + ex.GetType().Name + "）";
            return false;
        }
    }
}
