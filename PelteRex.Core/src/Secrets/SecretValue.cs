/*
 * Holds one secret in a private char array copied from a string, so that Dispose can zero that
 * copy. Reveal, Masked and RevealForScanning all build new strings from the array, and Dispose
 * cannot clear those strings. After Dispose, Reveal throws, Length is 0 and the masked forms
 * return fixed text. RevealForScanning turns live objects into the plaintext list that the pattern
 * scanner hashes.
 */
namespace PelteRex.Core.Secrets;

using System.Text;

/// <summary>
/// 进程内秘密对象。原文不持久化、不进日志/进程参数/环境变量/Native 命令行；
/// Dispose 时清零底层内存。
/// </summary>
public sealed class SecretValue : IDisposable
{
    /// <summary>
    /// A null value marks the object as disposed, and every member checks this.
    /// </summary>
    private char[]? _characters;

    private SecretValue(char[] characters, string displayName)
    {
        _characters = characters;
        DisplayName = displayName;
    }

    /// <summary>用于审计/日志的显示名称，不含原文。</summary>
    public string DisplayName { get; }

    /// <summary>秘密长度。释放后为 0。</summary>
    public int Length => _characters?.Length ?? 0;

    public bool IsDisposed => _characters is null;

    /// <summary>从字符串创建一个秘密对象（调用方自行使用后释放）。</summary>
    /// <param name = "value">秘密原文来源；会被复制到内部字符数组。注意：调用方本身的字符串引用仍需在调用方自行清理。</param>
    /// <param name = "displayName">用于审计的显示名称。</param>
    /// <returns>已分配独立字符数组的秘密对象，调用方负责 Dispose/using。</returns>
    public static SecretValue FromString(string value, string displayName)
    {
        ArgumentNullException.ThrowIfNull(value);
        // ToCharArray makes a new array, but the caller's string is left unchanged in memory.
        return new SecretValue(value.ToCharArray(), displayName);
    }

    /// <summary>在内存中读取秘密原文，仅供访问层使用；调用方务必立即处理并释放。</summary>
    public string Reveal()
    {
        if (_characters is null)
            throw new ObjectDisposedException(nameof(SecretValue), "秘密对象已释放，不能再次读取。");
        return new string(_characters);
    }

    /// <summary>
    /// A temporary string is built here only to be passed to the masker.
    /// </summary>
    public string Masked => _characters is null
        ? "***已脱敏***" : SecretMasker.Mask(new string(_characters));

    /// <summary>
    /// Shows only the length, so it reveals nothing from the characters.
    /// </summary>
    public string MaskedForPreview() => _characters is null
        ? "***已脱敏***"
        : $"***已脱敏***(长度 {_characters.Length})";

    /// <summary>
    /// Routing ToString through Masked keeps string interpolation and logging from printing the raw
    /// value.
    /// </summary>
    public override string ToString() => Masked;

    /// <summary>释放对象并清零内部字符数组。重复调用安全。</summary>
    public void Dispose()
    {
        if (_characters is null)
            return;

        // The array is zeroed before the reference is dropped, so the characters do not stay in
        // memory after release.
        Array.Clear(_characters);
        _characters = null;
    }

    /// <summary>
    /// 读取一组秘密对应的明文字符，仅供确定扫描使用（命中只返回脱敏摘录，绝不泄漏原文）。
    /// </summary>
    /// <param name = "values">待扫秘密对象集合；每项只产生一份临时字符串。</param>
    /// <returns>可用于 SHA-256 配对扫描的明文字符串数组。</returns>
    public static string[] RevealForScanning(IEnumerable<SecretValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var revealed = new List<string>();
        foreach (var value in values)
        {
            // Throws ObjectDisposedException if any item was already disposed, and the list
            // gathered so far is discarded.
            var text = value.Reveal();
            // Empty values are dropped here, which matches the scanner's own skip of empty known
            // secrets.
            if (!string.IsNullOrEmpty(text))
                revealed.Add(text);
        }

        return [.. revealed];
    }

    /// <summary>
    /// 仅用于审计显示，返回“显示名称=掩码摘要”。
    /// </summary>
    internal static string DescribeForAudit(SecretValue value) =>
        new StringBuilder()
            .Append(value.DisplayName)
            .Append('=')
            .Append(value.Masked)
            .ToString();
}
