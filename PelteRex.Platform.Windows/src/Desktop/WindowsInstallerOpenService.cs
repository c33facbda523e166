/*
 * Decides whether a local EXE or MSI installer may be opened, and opens it only when every gate
 * passes. Open first runs cheap request checks, then the path guard. It then holds a read handle
 * that denies writes and deletes while it checks the size, streams SHA-256, asks the trust
 * verifier about the publisher, re-runs the path guard and calls the launcher. Each failed gate
 * returns a Blocked result with a code, and expected file errors are not thrown.
 */
using System.Security.Cryptography;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>Executes the installer-open flow only after explicit user confirmation and provenance verification.</summary>
public sealed class WindowsInstallerOpenService
{
    /// <summary>
    /// Explains in Chinese why the handle cannot fully close the race: the protection ends when
    /// Process.Start returns, because the launch API still receives a path.
    /// </summary>
    public const string ResidualRaceStatement = "服务持有拒绝写入/删除的句柄直到 Process.Start 返回；由于 Windows 启动 API 最终仍接收路径，返回后的外部替换竞态不能由本服务完全消除。";
    private readonly IWindowsFileTrustVerifier _trust; private readonly IWindowsProcessLauncher _launcher;
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".msi" };

    /// <summary>
    /// A null port falls back to the native WinVerifyTrust verifier or the real process launcher.
    /// </summary>
    public WindowsInstallerOpenService(IWindowsFileTrustVerifier? trustVerifier = null, IWindowsProcessLauncher? processLauncher = null)
    { _trust = trustVerifier ?? new WindowsWinVerifyTrustPublisherVerifier(); _launcher = processLauncher ?? new WindowsExactPathProcessLauncher(); }

    public InstallerOpenResult Open(InstallerOpenRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!request.UserConfirmed) return Block("NO_USER_CONFIRMATION", "必须先由用户明确确认打开；未确认时不触碰启动器。");
        if (!request.AuthorizedMedia) return Block("MEDIA_NOT_AUTHORIZED", "授权介质身份未确认，因此阻断打开。");
        // The SHA-256 binding must be exactly 64 hex characters (32 bytes), in either letter case,
        // because the later comparison ignores case; an expected size of zero is allowed.
        if (request.ExpectedSize < 0 || request.ExpectedSha256.Length != 64 || request.ExpectedSha256.Any(c => !Uri.IsHexDigit(c)) || string.IsNullOrWhiteSpace(request.ExpectedPublisher)) return Block("INVALID_BINDING", "大小、SHA-256 或期望发布者绑定无效，阻断打开。");
        if (!SupportedExtensions.Contains(Path.GetExtension(request.Path))) return Block("UNSUPPORTED_FORMAT", "只支持经过签名校验的 EXE/MSI；ZIP 是安装包，不是可直接安装的可执行文件。");
        if (!IsLocalDrivePath(request.Path)) return Block("NOT_LOCAL_PHYSICAL_PATH", "只允许完全限定的本地 Windows 驱动器路径；UNC、设备路径和相对路径均被拒绝。");

        var guard = WindowsPathGuard.Inspect(request.Path, request.ExpectedRoot, requireCurrentUserScope: false);
        if (!guard.Ok) return Block("PHYSICAL_PATH_REJECTED", "Windows 物理路径检查失败：" + guard.ChineseMessage);
        var path = Path.GetFullPath(request.Path);
        // If GetFullPath and the guard disagree on the resolved path, the file opened below may
        // not be the one inspected, so the flow stops.
        if (!string.Equals(path, guard.ResolvedPath, StringComparison.OrdinalIgnoreCase)) return Block("PATH_CHANGED", "路径在打开前发生变化，不能证明仍是同一物理文件。");

        try
        {
            // No Delete/Write/Rename shares: deleting or renaming the binding is denied while held.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
            // The size check runs before hashing, so a file of the wrong size is rejected without
            // being read.
            if (stream.Length != request.ExpectedSize) return Block("SIZE_MISMATCH", $"文件大小不匹配：期望 {request.ExpectedSize}，实际 {stream.Length}。");
            using var sha256 = SHA256.Create();
            // The hash is read from the held stream, so the hashed bytes belong to the file the
            // handle protects.
            var actualHash = Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
            if (!string.Equals(actualHash, request.ExpectedSha256, StringComparison.OrdinalIgnoreCase)) return Block("HASH_MISMATCH", "流式 SHA-256 与绑定值不匹配，阻断打开。");

            // The verifier works from the path; the held handle shares read access, so it can
            // still open the file.
            var trust = _trust.VerifyPublisher(path, request.ExpectedPublisher);
            // Unlike other blocks, this result keeps the computed hash and the reported publisher
            // as evidence.
            if (!trust.IsTrusted) return new InstallerOpenResult(InstallerOpenStatus.Blocked, "PUBLISHER_NOT_TRUSTED", trust.ChineseMessage, actualHash, trust.ActualPublisher);

            // Final gate immediately before process start; the held read/deny-delete stream remains open until launcher returns.
            var finalGuard = WindowsPathGuard.Inspect(path, request.ExpectedRoot, requireCurrentUserScope: false);
            // Re-checks just before launch that the guard still resolves to the exact path that
            // was hashed.
            if (!finalGuard.Ok || !string.Equals(finalGuard.ResolvedPath, path, StringComparison.OrdinalIgnoreCase)) return Block("FINAL_PATH_GATE_FAILED", "最终打开闸门无法证明文件仍位于原物理路径，阻断打开。");
            // The launch runs inside the using scope, so the handle that denies writes and deletes
            // is released only after the launcher returns.
            var opened = _launcher.OpenExactPath(path);
            return opened.Started
                ? new InstallerOpenResult(InstallerOpenStatus.Opened, "OPENED_EXACT_PATH", opened.ChineseMessage, actualHash, trust.ActualPublisher)
                : Block("PROCESS_OPEN_FAILED", opened.ChineseMessage);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these four exception types become a FILE_GATE_FAILED block; any other exception
            // propagates.
            return Block("FILE_GATE_FAILED", "读取或打开边界失败，按失败关闭：" + ex.Message);
        }
    }
    private static bool IsLocalDrivePath(string path)
    {
        // A leading double backslash covers UNC shares and \\?\ or \\.\ device paths, which can
        // count as fully qualified.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal)) return false;
        // "C:\" has length 3 and ':' at index 1, so it passes.
        var root = Path.GetPathRoot(path); return root is not null && root.Length >= 3 && root[1] == Path.VolumeSeparatorChar;
    }
    private static InstallerOpenResult Block(string code, string message) => new(InstallerOpenStatus.Blocked, code, message, null, null);
}

/// <summary>Starts exactly the validated path without shell verbs, arguments, elevation, or automatic install options.</summary>
public sealed class WindowsExactPathProcessLauncher : IWindowsProcessLauncher
{
    public ProcessOpenResult OpenExactPath(string path)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                Arguments = string.Empty,
                UseShellExecute = string.Equals(Path.GetExtension(path), ".msi", StringComparison.OrdinalIgnoreCase),
                WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
            });
            // A null process, as when no new process is started, counts as failure.
            return process is null ? new ProcessOpenResult(false, "Windows 未返回进程句柄，阻断后续动作。") : new ProcessOpenResult(true, "已按精确路径请求 Windows 打开；未传入参数、未提权、未执行安装选项。可见的安装行为仍由用户与安装器决定。");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return new ProcessOpenResult(false, "Windows 打开请求失败：" + ex.Message);
        }
    }
}
