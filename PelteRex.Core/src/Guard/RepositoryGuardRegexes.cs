/*
 * Regex patterns that detect Chinese wording claiming guaranteed non-leakage, encryption, or
 * absolute security.
 */
using System.Text.RegularExpressions;

namespace PelteRex.Core.Guard;

public static partial class RepositoryGuardRegexes
{
    [GeneratedRegex(@"保证[^，。；\n]{0,12}绝(不|对不)(泄漏|泄露|外泄)")]
    public static partial Regex UnqualifiedLeakGuarantee();

    /// <summary>
    /// Every part except the word for encrypt is optional, so any bare mention matches.
    /// </summary>
    [GeneratedRegex(@"(已|已经|全部|完全)?(被)?加密(保护|存储|保存|处理)?")]
    public static partial Regex UnqualifiedEncryptionClaim();

    [GeneratedRegex(@"((绝对|百分之百|100%|完全|彻底)安全|不会(泄漏|泄露|外泄)|安全无虞|万无一失)")]
    public static partial Regex UnqualifiedSecurityClaim();
}
