/*
 * Reads a JSON authorization document from a fixed relative path under an application's directory
 * and reports it as Found, Missing or Malformed with a reason code. The constructor normalizes the
 * relative path once through the codec. ReadAsync then resolves the application directory, rejects
 * any combined path that escapes it, and checks existence and size before deserializing. Expected
 * I/O, access, JSON, argument and unsupported-path failures become a Malformed result, while
 * cancellation reaches the caller.
 */
using System.Text.Json;

namespace PelteRex.Platform.Windows.Media;

/// <summary>只从应用目录下的固定相对路径读取授权文档，不允许离开应用目录。</summary>
public sealed class FileWindowsAuthorizationDocumentSource : IWindowsAuthorizationDocumentSource
{
    public const string DefaultRelativePath = "authorization/pelterex.authorization.json";

    /// <summary>
    /// 32 KiB, i.e. 32768 bytes; checked against the file length before the file is opened.
    /// </summary>
    private const int MaximumDocumentBytes = 32 * 1024;
    private readonly string _relativePath;

    public FileWindowsAuthorizationDocumentSource(string relativePath = DefaultRelativePath)
    {
        _relativePath = WindowsAuthorizationDocumentCodec.NormalizeRelativePath(relativePath);
    }

    public async ValueTask<WindowsAuthorizationDocumentReadResult> ReadAsync(string applicationPath, CancellationToken cancellationToken)
    {
        try
        {
            var directory = ResolveApplicationDirectory(applicationPath);
            // Forward slashes in the stored path become the platform separator, and GetFullPath
            // collapses any ".." segments, so the prefix test below sees the real target.
            var fullPath = Path.GetFullPath(Path.Combine(directory, _relativePath.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "C:\app2\..." from passing for
            // directory "C:\app"; trimming first avoids a doubled separator when the directory is
            // a drive root. The comparison ignores case.
            var directoryPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return Malformed("AUTH_DOCUMENT_PATH_INVALID");
            }
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                return new WindowsAuthorizationDocumentReadResult(
                    WindowsAuthorizationDocumentStatus.Missing,
                    null,
                    "AUTH_DOCUMENT_MISSING");
            }
            // An empty file is rejected as well as an oversized one: 32768 bytes passes, 0 and
            // 32769 do not.
            if (info.Length <= 0 || info.Length > MaximumDocumentBytes)
            {
                return Malformed("AUTH_DOCUMENT_SIZE_INVALID");
            }
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // A file whose JSON is the literal null deserializes to null and is reported as
            // AUTH_DOCUMENT_EMPTY.
            var document = await JsonSerializer.DeserializeAsync<WindowsAuthorizationDocument>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return document is null
                ? Malformed("AUTH_DOCUMENT_EMPTY")
                : new WindowsAuthorizationDocumentReadResult(
                    WindowsAuthorizationDocumentStatus.Found,
                    document,
                    "AUTH_DOCUMENT_FOUND");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is never reported as a read failure.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            // Also covers the ArgumentException from ResolveApplicationDirectory for a blank path
            // or one with no parent directory.
            return Malformed("AUTH_DOCUMENT_READ_FAILED");
        }
    }

    private static string ResolveApplicationDirectory(string applicationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        var fullPath = Path.GetFullPath(applicationPath);
        // An existing directory is used as is; anything else is treated as a file path and its
        // parent is used, e.g. "C:\app\run.exe" gives "C:\app".
        return Directory.Exists(fullPath)
            ? fullPath
            : Path.GetDirectoryName(fullPath) ?? throw new ArgumentException("无法确定应用目录。", nameof(applicationPath));
    }

    private static WindowsAuthorizationDocumentReadResult Malformed(string reasonCode) =>
        new(WindowsAuthorizationDocumentStatus.Malformed, null, reasonCode);
}
