/*
 * Finds likely secrets in text and reports each one as a PatternHit that carries a masked excerpt
 * instead of the raw value. ScanText runs the sk- key pattern directly, then sends the Bearer,
 * API-key, Cookie and query-parameter patterns through AddHeaderValueHits, which trims each
 * captured value and drops empty, too-short or placeholder values. A separate multiline pass adds
 * one summary hit when several distinct sensitive header names appear. Finally each known secret
 * is hashed and looked for in the text. ScanFile and ScanFiles read files and pass them to
 * ScanText, and all regexes are static, compiled once and shared by every call.
 */
namespace PelteRex.Core.Secrets;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>文本中检测到的疑似秘密形态。Form 仅记录类型，非确定秘密发布判定。</summary>
/// <param name = "Form">检测到的疑似秘密形态。</param>
/// <param name = "Source">来源路径或标识。</param>
/// <param name = "MaskedExcerpt">对应片段的脱敏摘（不含原文）。</param>
public sealed record PatternHit(SecretPatternForm Form, string Source, string MaskedExcerpt);

/// <summary>
/// 扫描文本中的疑似秘密形态。仅做诚实的启发式匹配，不能保证拦截所有形态；
/// 扫描本身不保证实际发送或落盘前一定调用。发布前应在最终 payload
/// 持久化/发送前补充已知秘密的确定扫描。
/// </summary>
public static class SecretPatternScanner
{
    // OpenAI 风格密钥：sk-开头，后跟长随机串
    private static readonly Regex OpenAiStyleKeyPattern =
        new(@"sk-[A-Za-z0-9_\-]{10,}", RegexOptions.Compiled);

    // Authorization: Bearer <值> 请求头
    private static readonly Regex BearerValuePattern =
        new(@"authorization\s*:\s*bearer\s+(?<value>[^\s""',;]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // x-api-key / x-goog-api-key 请求头
    private static readonly Regex ApiKeyHeaderPattern =
        new(@"x-(?:goog-)?api-key\s*:\s*(?<value>[^\s""',;]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Cookie 请求头
    private static readonly Regex CookieHeaderPattern =
        new(@"\bcookie\s*:\s*(?<value>[^\r\n]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // URL 查询参数：token/key/api_key/apikey/access_token
    private static readonly Regex QueryParameterPattern =
        new(@"[?&](?:token|key|api_key|apikey|access_token)=(?<value>[^&\s""'#]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 占位/示例值：命中后按此排除，避免常见占位词误判
    private static readonly HashSet<string> PlaceholderValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "TOKEN", "<TOKEN>", "{TOKEN}", "MODEL", "<你的Key>", "YOUR_KEY", "YOUR_API_KEY",
        "REDACTED", "***已脱敏***", "***", "（未记录）", "（空）", "NOT_RECORDED",
        "USER_PROVIDED_SECRET_VIA_PIPE_NOT_RECORDED", "PLACEHOLDER-NOT-A-REAL-KEY",
    };

    // 请求头被直接贴进报告（name: value 行）。其他非敏感头不命中
    private static readonly Regex SensitiveHeaderLinePattern =
        new(@"^\s*(?<name>authorization|x-api-key|x-goog-api-key|cookie)\s*:\s*\S+",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>扫描文本中的疑似秘密形态。</summary>
    /// <param name = "text">待扫描的文本。空文本返回空列表。</param>
    /// <param name = "source">来源路径或标识，用于记录命中位置。</param>
    /// <param name = "knownSecrets">可选：已知秘密原文集合，文本中出现其任意 UTF-8 的 SHA-256 十六进制（不区分大小写）即报告 SecretSha256。</param>
    /// <returns>命中的疑似秘密形态清单；不含原文（脱敏摘经掩码处理）。</returns>
    public static IReadOnlyList<PatternHit> ScanText(
        string text, string source, IReadOnlyList<string>? knownSecrets = null)
    {
        // A null source throws even when the text is empty, but a null text is allowed and returns
        // an empty list.
        ArgumentNullException.ThrowIfNull(source);

        var hits = new List<PatternHit>();
        if (string.IsNullOrEmpty(text))
            return hits;

        // These hits skip the length and placeholder filters, so a placeholder that starts with
        // sk- plus ten or more allowed characters is still reported.
        foreach (Match match in OpenAiStyleKeyPattern.Matches(text))
            hits.Add(new PatternHit(SecretPatternForm.OpenAiStyleKey, source,
                SecretMasker.Mask(match.Value)));

        // A minimum length of 0 only drops values that are empty after trimming. The Cookie
        // pattern can capture a value of only spaces, for example "cookie: " followed by a space,
        // which trims to empty and is skipped.
        AddHeaderValueHits(text, source, BearerValuePattern,
            SecretPatternForm.BearerHeader, minimumLength: 0, hits);
        AddHeaderValueHits(text, source, ApiKeyHeaderPattern,
            SecretPatternForm.ApiKeyHeader, minimumLength: 0, hits);
        AddHeaderValueHits(text, source, CookieHeaderPattern,
            SecretPatternForm.CookieHeader, minimumLength: 0, hits);
        // URL 查询参数命中较多：至少 8 字符，并排除占位/示例值
        AddHeaderValueHits(text, source, QueryParameterPattern,
            SecretPatternForm.QueryParameter, minimumLength: 8, hits);

        // Counts distinct header names, lowercased, on lines that start with a sensitive header.
        // Two Authorization lines count as 1 and add no hit, while Authorization plus Cookie count
        // as 2 and add one summary hit. Those same lines also produce their own per-value hits
        // above.
        var headerLineCount = SensitiveHeaderLinePattern.Matches(text)
            .Select(match => match.Groups["name"].Value.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .Count();
        if (headerLineCount >= 2)
        {
            hits.Add(new PatternHit(
                SecretPatternForm.CompleteRequestHeaders, source,
                $"匹配到 {headerLineCount} 个敏感请求头行（内容已隐藏）"));
        }

        // SecretSha256：用已知秘密原文做确定匹配（存对象/落盘前扫描）
        if (knownSecrets is not null)
        {
            foreach (var secret in knownSecrets)
            {
                // Empty entries are skipped because hashing them would match a fixed digest rather
                // than a real secret.
                if (string.IsNullOrEmpty(secret))
                    continue;
                // Convert.ToHexString returns uppercase hex, so the case-insensitive Contains
                // below also finds lowercase digests. Duplicate secrets in the list each add their
                // own hit.
                var hash = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        Encoding.UTF8.GetBytes(secret)));
                // 命中后仅输出脱敏摘录，绝不输出原文。
                if (text.Contains(hash, StringComparison.OrdinalIgnoreCase))
                {
                    // The excerpt is the masked secret itself, not the hash that was found.
                    hits.Add(new PatternHit(SecretPatternForm.SecretSha256, source,
                        SecretMasker.Mask(secret)));
                }
            }
        }

        return hits;
    }

    /// <summary>扫描一个文件。文件不存在时返回空列表。</summary>
    /// <param name = "path">文件路径；不存在时返回空列表。</param>
    /// <param name = "knownSecrets">可选：已知秘密原文集合。</param>
    /// <returns>文件指向的来源命中列表。</returns>
    public static IReadOnlyList<PatternHit> ScanFile(
        string path, IReadOnlyList<string>? knownSecrets)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A missing path gives an empty result rather than an exception, and the path becomes the
        // Source of every hit.
        return File.Exists(path)
            ? ScanText(File.ReadAllText(path, Encoding.UTF8), path, knownSecrets)
            : Array.Empty<PatternHit>();
    }

    /// <summary>扫描多个文件；结果按输入顺序拼接。</summary>
    /// <param name = "paths">待扫描文件路径序列。</param>
    /// <param name = "knownSecrets">已知秘密原文集合。</param>
    /// <returns>所有输入文件的扫描结果拼接。</returns>
    public static IReadOnlyList<PatternHit> ScanFiles(
        IEnumerable<string> paths, IReadOnlyList<string> knownSecrets)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Unlike ScanFile, this rejects a null knownSecrets, so callers with none should pass an
        // empty list.
        ArgumentNullException.ThrowIfNull(knownSecrets);

        var hits = new List<PatternHit>();
        // Hits are appended in path order, so results for one file stay together.
        foreach (var p in paths)
            hits.AddRange(ScanFile(p, knownSecrets));
        return hits;
    }

    /// <summary>
    /// Shared filter for patterns that capture a named "value" group, and every pattern passed here
    /// must define that group.
    /// </summary>
    private static void AddHeaderValueHits(
        string text, string source, Regex pattern,
        SecretPatternForm form, int minimumLength, List<PatternHit> hits)
    {
        foreach (Match match in pattern.Matches(text))
        {
            var value = match.Groups["value"].Value.Trim();
            // With minimumLength 8, "?token=abc123" gives a six-character value that is skipped,
            // while "?token=abc12345" is reported.
            if (value.Length == 0 || value.Length < minimumLength)
                continue;
            // The placeholder match is exact and ignores case, so "token" is excluded but
            // "YOUR_KEY_HERE" is not.
            if (IsPlaceholder(value))
                continue;
            // 命中摘录仅此掩码形式，原文永不复制到 PatternHit 中。
            hits.Add(new PatternHit(form, source, SecretMasker.Mask(value)));
        }
    }

    /// <summary>判断单段候选值是否为占位/示例值。</summary>
    /// <param name = "value">待判断文本（脱敏前）。</param>
    /// <returns>命中占位符返回 true，否则 false。</returns>
    private static bool IsPlaceholder(string value) =>
        PlaceholderValues.Contains(value.Trim());
}
