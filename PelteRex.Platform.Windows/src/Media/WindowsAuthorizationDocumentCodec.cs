using System.Globalization;
using System.Text;

namespace PelteRex.Platform.Windows.Media;

/// <summary>授权文档的路径规范化与签名字节；只做校验一侧，不生成任何密钥或文档。</summary>
public static class WindowsAuthorizationDocumentCodec
{
    public const string Domain = "PELTEREX-MEDIA-AUTHORIZATION-V1";
    public const int SupportedVersion = 1;

    /// <summary>
    /// Returns the canonical form with forward slashes, e.g. "authorization\\a.json" gives
    /// "authorization/a.json". Blank, rooted, drive-relative, UNC/device paths, empty, "." or ".."
    /// segments and characters invalid in file names throw ArgumentException.
    /// </summary>
    public static string NormalizeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("授权文档相对路径为空。", nameof(relativePath));
        }
        var unified = relativePath.Replace('\\', '/');
        // "C:x" and "C:/x" carry a drive; a leading slash is rooted, and "//" starts UNC/device forms.
        if (unified.StartsWith('/') || unified.Contains(':') || Path.IsPathRooted(relativePath))
        {
            throw new ArgumentException("授权文档路径必须是应用目录内的相对路径。", nameof(relativePath));
        }
        var segments = unified.Split('/');
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', '"', '|', '?', '*']).ToHashSet();
        foreach (var segment in segments)
        {
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.Trim().Length != segment.Length
                || segment.Any(c => char.IsControl(c) || invalid.Contains(c)))
            {
                throw new ArgumentException("授权文档路径含有空段、./.. 段或非法字符。", nameof(relativePath));
            }
        }
        return string.Join('/', segments);
    }

    /// <summary>
    /// The signed bytes: the domain line, then each field prefixed by its character count, in
    /// declaration order. Times are written as UTC round-trip text and the serial hash in lower case,
    /// so one document has exactly one byte form. SignatureBase64 is not part of it.
    /// </summary>
    public static byte[] SigningBytes(WindowsAuthorizationDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var builder = new StringBuilder(Domain).Append('\n');
        foreach (var field in new[]
                 {
                     document.Version.ToString(CultureInfo.InvariantCulture),
                     document.ProductId ?? string.Empty,
                     (document.DeviceSerialSha256 ?? string.Empty).ToLowerInvariant(),
                     document.ApplicationRelativePath ?? string.Empty,
                     document.NotBeforeUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                     document.ExpiresUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                 })
        {
            builder.Append(field.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(field).Append('\n');
        }
        return Encoding.UTF8.GetBytes(builder.ToString());
    }
}
