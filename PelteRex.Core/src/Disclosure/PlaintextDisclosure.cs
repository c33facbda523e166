/*
 * Supplies the fixed plaintext-storage disclosure and scans text for protection claims such as
 * encryption or no-leak guarantees. FindFalseClaims cuts the text into clauses at Chinese and
 * ASCII punctuation and line breaks, then runs each of three patterns once per clause. It keeps a
 * match unless a negation word appears earlier in that clause or a retraction phrase appears from
 * the match onward.
 */
using System.Text.RegularExpressions;

namespace PelteRex.Core.Disclosure;

/// <summary>Disclosure text for keys stored in plaintext configuration, and detection of false protection claims.</summary>
public static partial class PlaintextDisclosure
{
    public const string NotEncryptedStatement =
        "该目标 Agent 必须使用明文配置保存 Key，PelteRex 不做加密，配置文件内容可被本机上有权限读取该文件的程序看到。";

    public const string NoAbsoluteGuaranteeStatement =
        "PelteRex 不能保证 Key 绝不泄漏，也不能抵抗本机管理员权限的读取；请只在自有设备上使用，必要时在服务商官方流程中撤销或更换 Key。";

    /// <summary>
    /// Null arguments throw; the result joins a lead-in naming the agent, both fixed statements and
    /// the target path, with no separators added between them.
    /// </summary>
    public static string Compose(string agentName, string targetPath)
    {
        ArgumentNullException.ThrowIfNull(agentName);
        ArgumentNullException.ThrowIfNull(targetPath);
        var builder = new System.Text.StringBuilder();
        builder.Append("需明文说明：");
        builder.Append(agentName);
        builder.Append(" 的原生配置以明文保存。");
        builder.Append(NotEncryptedStatement);
        builder.Append(NoAbsoluteGuaranteeStatement);
        builder.Append($"目标文件：{targetPath}");
        return builder.ToString();
    }

    public static IReadOnlyList<string> FindFalseClaims(string? text)
    {
        // Null, empty or whitespace-only text yields an empty list.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }
        var found = new List<string>();
        foreach (var clause in SplitClauses(text))
        {
            foreach (var pattern in ClaimPatterns())
            {
                // Match returns only the first hit for each pattern, so one clause adds at most
                // three entries, and the same text can be listed more than once.
                var match = pattern.Match(clause);
                if (match.Success && !HasNegationBefore(clause, match.Index))
                {
                    found.Add(match.Value);
                }
            }
        }
        return found;
    }

    public static bool HasFalseClaim(string? text) => FindFalseClaims(text).Count > 0;

    private static IEnumerable<string> SplitClauses(string text)
    {
        foreach (var part in text.Split(new[] { '。', '；', ';', '\n', '\r', '，', ',', '！', '!' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            if (trimmed.Length > 0)
            {
                yield return trimmed;
            }
        }
    }

    private static bool HasNegationBefore(string clause, int index)
    {
        // The negation search covers the whole clause before the match, not just the adjacent
        // characters. For '未加密', ClaimRegex matches '加密' at index 1 and the preceding '未'
        // suppresses it; '已加密保存' matches at index 0 with nothing before it, so it is reported.
        var preceding = clause[..index];
        foreach (var negation in Negations())
        {
            if (preceding.Contains(negation, StringComparison.Ordinal))
            {
                return true;
            }
        }
        var following = clause[index..];
        foreach (var trailingNegation in TrailingNegations())
        {
            if (following.Contains(trailingNegation, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private static string[] Negations() => new[] { "未", "不", "没", "无法", "无", "非", "别", "勿" };
    private static string[] TrailingNegations() => new[] { "并不是", "并没有", "不成立", "不属实", "说法错误", "是错的" };

    /// <summary>
    /// Every part except the core word is optional, so any clause containing that word is a
    /// candidate.
    /// </summary>
    [GeneratedRegex("(已|已经|全部|完全)?(被)?加密(保护|存储|保存|处理)?")]
    private static partial Regex ClaimRegex();

    /// <summary>
    /// Allows up to twelve characters between the two parts, none of them a Chinese comma, period,
    /// semicolon or newline.
    /// </summary>
    [GeneratedRegex("保证[^，。；\\n]{0,12}绝(不|对不)(泄漏|泄露|外泄)")]
    private static partial Regex GuaranteeRegex();

    [GeneratedRegex("((绝对|百分之百|100%|完全|彻底)安全|不会(泄漏|泄露|外泄)|安全无虞|万无一失)")]
    private static partial Regex ProtectionRegex();

    private static List<Regex> ClaimPatterns() =>
        new() { ClaimRegex(), GuaranteeRegex(), ProtectionRegex() };
}
