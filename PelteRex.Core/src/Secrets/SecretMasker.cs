namespace PelteRex.Core.Secrets;

/// <summary>
/// 秘密的掩码与文本脱敏。掩码只是固定文字，不含原文的任何字符，也不会被
/// <see cref="SecretPatternScanner"/> 当作疑似秘密。
/// </summary>
public static class SecretMasker
{
    public const string MaskedText = "***已脱敏***";

    /// <summary>空值的显示文字。</summary>
    private const string EmptyText = "（空）";

    /// <summary>给出秘密的掩码；空值给出 <see cref="EmptyText"/>。</summary>
    public static string Mask(string value) => string.IsNullOrEmpty(value) ? EmptyText : MaskedText;

    /// <summary>
    /// 把文本中每个已知秘密的原文、JSON 转义形态与 URL 编码形态都替换为掩码。
    /// 长的形态先替换，一个秘密包含另一个时不会留下残片；空秘密被跳过。
    /// </summary>
    public static string Redact(string text, IEnumerable<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        var forms = secrets
            .Where(secret => !string.IsNullOrEmpty(secret))
            .SelectMany(SecretForms.Of)
            .Select(form => form.Text)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(form => form.Length);
        foreach (var form in forms)
            text = text.Replace(form, MaskedText, StringComparison.Ordinal);
        return text;
    }
}
