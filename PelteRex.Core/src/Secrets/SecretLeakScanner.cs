namespace PelteRex.Core.Secrets;

using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>已知秘密在文本中出现的形态。</summary>
public enum LeakForm
{
    /// <summary>原文。</summary>
    Raw,

    /// <summary>JSON 字符串转义后的形态（默认转义或宽松转义）。</summary>
    JsonEscaped,

    /// <summary>URL 百分号编码后的形态。</summary>
    UrlEncoded
}

/// <summary>一次已知秘密命中：来源、形态与掩码摘录（不含原文）。</summary>
public sealed record LeakHit(string Source, LeakForm Form, string MaskedSnippet);

/// <summary>
/// 已知秘密的确定扫描：在文本中查找用户输入的秘密原文及其编码形态。
/// 与 <see cref="SecretPatternScanner"/> 的启发式匹配互补。
/// </summary>
public static class SecretLeakScanner
{
    /// <summary>扫描文本；每个秘密的每种出现形态给出一条命中。空文本返回空列表。</summary>
    public static IReadOnlyList<LeakHit> ScanText(string text, string source, IReadOnlyList<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(secrets);

        var hits = new List<LeakHit>();
        if (string.IsNullOrEmpty(text))
            return hits;

        foreach (var secret in secrets)
        {
            if (string.IsNullOrEmpty(secret))
                continue;
            foreach (var (form, encoded) in SecretForms.Of(secret))
            {
                if (text.Contains(encoded, StringComparison.Ordinal))
                    hits.Add(new LeakHit(source, form, SecretMasker.Mask(secret)));
            }
        }

        return hits;
    }
}

/// <summary>一个秘密可能出现在文本中的各种形态；与原文相同的编码形态不重复给出。</summary>
internal static class SecretForms
{
    private static readonly JsonSerializerOptions RelaxedJson =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IEnumerable<(LeakForm Form, string Text)> Of(string secret)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { secret };
        yield return (LeakForm.Raw, secret);

        // Serialising a string gives it with quotes; the quotes are cut off.
        foreach (var json in new[] { JsonSerializer.Serialize(secret), JsonSerializer.Serialize(secret, RelaxedJson) })
        {
            var escaped = json[1..^1];
            if (seen.Add(escaped))
                yield return (LeakForm.JsonEscaped, escaped);
        }

        var url = Uri.EscapeDataString(secret);
        if (seen.Add(url))
            yield return (LeakForm.UrlEncoded, url);
    }
}
