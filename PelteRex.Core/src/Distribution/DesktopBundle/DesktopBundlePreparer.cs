/*
 * Stages a declared set of desktop package files into an isolated directory without installing
 * anything. Prepare takes the plan from Preflight and copies each member into a uniquely named
 * sibling of the final staging directory. It checks each copy's length and SHA-256 against the
 * frozen values, renames the sibling into place, and verifies every file once more before
 * returning a plan that awaits installation confirmation. The path guard is consulted around each
 * file operation, and any guard refusal or I/O failure becomes a rejection that lists leftover
 * paths instead of deleting them. Static helpers validate member shape, resolve sources under the
 * root, detect overlapping directories and build plans.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PelteRex.Core.Paths;

namespace PelteRex.Core.Distribution.DesktopBundle;

/// <summary>Copies a declared frozen desktop bundle into an operation-owned staging directory.</summary>
public sealed partial class DesktopBundlePreparer
{
    /// <summary>
    /// This is 32 GiB, that is 34,359,738,368 bytes; a member of exactly this length passes.
    /// </summary>
    public const long MaximumMemberLength = 32L * 1024 * 1024 * 1024;
    /// <summary>
    /// Accepts lowercase hex only, the form ComputeSha256 produces; an uppercase digest is
    /// rejected.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> PackageExtensions = new(new[] { ".msix", ".appx", ".msixbundle", ".appxbundle" }, StringComparer.OrdinalIgnoreCase);
    private readonly IPhysicalPathGuard _pathGuard;

    public DesktopBundlePreparer(IPhysicalPathGuard? pathGuard = null)
    {
        _pathGuard = pathGuard ?? ReparseAwarePathGuard.Instance;
    }

    public DesktopBundlePreparationResult Prepare(DesktopBundlePreparationRequest request)
    {
        var preflight = Preflight(request);
        // A failed preflight is passed back unchanged, and no files are touched.
        if (!preflight.Ok || preflight.Plan is null)
        {
            return preflight;
        }

        var finalRoot = preflight.Plan.IsolatedStagingDirectory;
        var parent = Path.GetDirectoryName(finalRoot)!;
        // A per-call sibling name, finalRoot plus '.preparing-' plus 32 hex digits, so copies are
        // never written straight into the final directory and a partial set never appears under
        // the final name.
        var temporary = finalRoot + ".preparing-" + Guid.NewGuid().ToString("N");
        try
        {
            EnsureSafe(preflight.Plan.SourceRoot, preflight.Plan.SourceRoot);
            EnsureSafe(parent, parent);
            // Inspected before it is created; a refusal here returns without recovery paths
            // because nothing exists yet.
            var temporaryInspection = _pathGuard.Inspect(temporary, parent);
            if (!temporaryInspection.Ok)
            {
                return Reject("UNSAFE_TEMPORARY_ROOT", temporaryInspection.ChineseMessage);
            }
            Directory.CreateDirectory(temporary);
            EnsureSafe(temporary, parent);

            foreach (var member in preflight.Plan.Files)
            {
                var destination = Path.Combine(temporary, member.FileName);
                EnsureSafe(preflight.Plan.SourceRoot, preflight.Plan.SourceRoot);
                EnsureSafe(member.SourcePath, preflight.Plan.SourceRoot);
                EnsureSafe(temporary, parent);
                EnsureSafe(destination, temporary);
                // FileShare.Read lets other processes read but not write the source while it is
                // open, and the length and hash checks run on the same handle the copy then reads
                // from.
                using (var source = new FileStream(member.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                {
                    EnsureSafe(preflight.Plan.SourceRoot, preflight.Plan.SourceRoot);
                    EnsureSafe(member.SourcePath, preflight.Plan.SourceRoot);
                    EnsureSafe(temporary, parent);
                    if (source.Length != member.LengthBytes)
                    {
                        throw new IOException("来源文件在预检后长度变化：" + member.FileName + "。");
                    }
                    // Convert.ToHexString gives uppercase, hence the lowercasing before the
                    // ordinal compare; hashing reads to the end, hence the rewind below before
                    // copying.
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant(), member.Sha256, StringComparison.Ordinal))
                    {
                        throw new IOException("来源文件在预检后内容变化：" + member.FileName + "。");
                    }
                    source.Position = 0;
                    EnsureSafe(destination, temporary);
                    // CreateNew throws if the destination already exists, so an existing file is
                    // never overwritten.
                    using (var copiedOutput = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        CopyExactly(source, copiedOutput, member.LengthBytes);
                        // Forces the written data to disk before the stream is closed and the file
                        // is read back.
                        copiedOutput.Flush(flushToDisk: true);
                        if (copiedOutput.Length != member.LengthBytes)
                        {
                            throw new IOException("暂存文件长度不等于冻结值：" + member.FileName + "。");
                        }
                    }
                }
                EnsureSafe(preflight.Plan.SourceRoot, preflight.Plan.SourceRoot);
                EnsureSafe(temporary, parent);
                EnsureSafe(destination, temporary);
                // Re-reads the closed copy from disk and hashes it, apart from the hash taken on
                // the source.
                VerifyFrozenFile(destination, member);
            }

            EnsureSafe(parent, parent);
            EnsureSafe(temporary, parent);
            EnsureSafe(finalRoot, parent);
            // Anything already at the final path aborts the run instead of being merged or
            // replaced.
            if (Directory.Exists(finalRoot) || File.Exists(finalRoot))
            {
                throw new IOException("隔离暂存目标在准备期间被占用。");
            }
            Directory.Move(temporary, finalRoot);
            EnsureSafe(parent, parent);
            EnsureSafe(finalRoot, parent);

            // Each staged file is verified again at its new location; ToArray forces this to run
            // here, inside the try, instead of when the plan is enumerated later.
            var stagedFiles = preflight.Plan.Files.Select(member =>
            {
                var destination = Path.Combine(finalRoot, member.FileName);
                EnsureSafe(finalRoot, parent);
                EnsureSafe(destination, finalRoot);
                VerifyFrozenFile(destination, member);
                return member with { StagedPath = destination };
            }).ToArray();
            EnsureSafe(preflight.Plan.SourceRoot, preflight.Plan.SourceRoot);
            EnsureSafe(finalRoot, parent);

            // Only State and Files change; every other plan field carries over from the preflight
            // plan.
            var preparedPlan = preflight.Plan with
            {
                State = DesktopBundlePlanState.PreparedOfflineAwaitingExplicitInstallationConfirmation,
                Files = stagedFiles
            };
            return Accept("BUNDLE_PREPARED_OFFLINE", "声明文件集合已复制到显式隔离目录并复核路径、长度和 SHA-256；原文件保留。未解析包内容、依赖图、签名或 manifest 架构，尚未安装。", preparedPlan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return Reject(
                "PREPARATION_CLEANUP_FAILED",
                "离线准备失败，暂存材料已保留；无法证明当前路径仍归本次操作所有，不自动删除。原包未由本操作修改：" + ex.Message,
                new[] { temporary, finalRoot });
        }
    }

    private static DesktopBundlePreparationResult? ValidateShape(DesktopBundleFileSpec file, DesktopBundlePlatform targetPlatform, DesktopBundleArchitecture targetArchitecture)
    {
        // Enum.IsDefined rejects numeric values that name no member, such as a role cast from an
        // out-of-range integer.
        if (!Enum.IsDefined(file.Role) || !Enum.IsDefined(file.Platform) || !Enum.IsDefined(file.Architecture))
        {
            return Reject("BAD_MEMBER_ENUM", "文件的平台、架构或角色枚举无效。");
        }
        if (file.Platform != targetPlatform)
        {
            return Reject("PLATFORM_MISMATCH", "文件平台与目标不一致：" + file.FileName + "。");
        }
        // Zero-length files are refused as well as oversized ones.
        if (file.LengthBytes <= 0 || file.LengthBytes > MaximumMemberLength)
        {
            return Reject("BAD_MEMBER_LENGTH", "文件长度为零、负数或超过上限：" + file.FileName + "。");
        }
        if (string.IsNullOrWhiteSpace(file.Sha256) || !Sha256Pattern.IsMatch(file.Sha256))
        {
            return Reject("BAD_MEMBER_HASH", "文件 SHA-256 格式无效：" + file.FileName + "。");
        }
        if (!DistributionCatalogCodec.SafeFileName(file.FileName))
        {
            return Reject("BAD_FILE_NAME", "文件名不是固定安全叶文件名。");
        }
        // GetExtension returns an empty string for a name without a dot, which then fails both the
        // package check and the XML check.
        var extension = Path.GetExtension(file.FileName);
        if (extension is ".exe" or ".msi" or ".msu"
            || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".msi", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".msu", StringComparison.OrdinalIgnoreCase))
        {
            return Reject("ONLINE_INSTALLER_NOT_ALLOWED", "完整包集合不接受额外联网/传统安装器：" + file.FileName + "。");
        }
        // Main packages must match the target architecture exactly; dependencies may also be
        // Neutral. Every other role takes the else branch, where only a Neutral XML file passes.
        if (file.Role is DesktopBundleFileRole.MainPackage or DesktopBundleFileRole.Dependency)
        {
            if (!PackageExtensions.Contains(extension))
            {
                return Reject("BAD_PACKAGE_TYPE", "主包或依赖必须是 MSIX/AppX 或 bundle：" + file.FileName + "。");
            }
            if (file.Role == DesktopBundleFileRole.MainPackage && file.Architecture != targetArchitecture)
            {
                return Reject("MAIN_ARCH_MISMATCH", "主包架构与计划目标架构不一致。");
            }
            if (file.Role == DesktopBundleFileRole.Dependency && file.Architecture != targetArchitecture && file.Architecture != DesktopBundleArchitecture.Neutral)
            {
                return Reject("DEPENDENCY_ARCH_MISMATCH", "依赖架构与目标不兼容：" + file.FileName + "。");
            }
        }
        else
        {
            if (!extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return Reject("BAD_LICENSE_TYPE", "可选许可证必须是固定 XML 文件。");
            }
            if (file.Architecture != DesktopBundleArchitecture.Neutral)
            {
                return Reject("LICENSE_ARCH", "许可证文件必须标记为 Neutral 架构。");
            }
        }
        return null;
    }

    private static bool TryResolveSource(string sourceRoot, DesktopBundleFileSpec file, out string sourcePath)
    {
        sourcePath = string.Empty;
        // Blank or rooted relative paths are refused before any combining.
        if (string.IsNullOrWhiteSpace(file.SourceRelativePath) || Path.IsPathRooted(file.SourceRelativePath))
        {
            return false;
        }
        var normalizedRoot = sourceRoot + Path.DirectorySeparatorChar;
        // GetFullPath resolves '..' segments, so the prefix test sees the real target. With root
        // C:\src, '..\src2\a.msix' becomes C:\src2\a.msix, which does not start with 'C:\src\' and
        // is refused; the appended separator keeps C:\src2 from passing as a child of C:\src.
        var candidate = Path.GetFullPath(Path.Combine(sourceRoot, file.SourceRelativePath));
        if (!candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The leaf name must equal the declared FileName exactly, including case, even though the
        // prefix test ignores case.
        if (!string.Equals(Path.GetFileName(candidate), file.FileName, StringComparison.Ordinal))
        {
            return false;
        }
        sourcePath = candidate;
        return true;
    }

    /// <summary>
    /// True when the paths are equal or one lies under the other, compared case-insensitively. C:\a
    /// and C:\a\b overlap; C:\a and C:\ab do not, because the prefix must end with a separator.
    /// </summary>
    private static bool Overlaps(string left, string right)
    {
        return Contains(left, right) || Contains(right, left);

        static bool Contains(string root, string candidate)
        {
            return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static DesktopBundlePlan BuildPlan(DesktopBundlePlanState state, DesktopBundlePreparationRequest request, string sourceRoot, string stagingRoot, IReadOnlyList<DesktopBundlePlannedFile> files)
    {
        // Every plan built here limits scope to the declared file set, paths, lengths and hashes:
        // format, signature, manifest architecture and dependencies are marked unverified,
        // installation not executed, and explicit confirmation required.
        return new DesktopBundlePlan(
            state,
            request.Platform,
            request.Architecture,
            sourceRoot,
            stagingRoot,
            files,
            DesktopBundleSupportedScope.DeclaredFileSetPathLengthHashOnly,
            DesktopBundleTrustState.NotVerified,
            PackageFormatVerified: false,
            PackageSignatureVerified: false,
            PackageManifestArchitectureVerified: false,
            DependencyGraphParsed: false,
            RequiresExplicitInstallationConfirmation: true,
            InstallationExecuted: false);
    }

    private static void VerifyFrozenFile(string path, DesktopBundlePlannedFile expected)
    {
        // Length is checked first, so a size change is reported without hashing the whole file;
        // both failures throw IOException, which Prepare turns into a rejection.
        var actual = new FileInfo(path);
        if (actual.Length != expected.LengthBytes)
        {
            throw new IOException("文件长度在准备期间变化：" + expected.FileName + "。");
        }
        var hash = ComputeSha256(path);
        if (!string.Equals(hash, expected.Sha256, StringComparison.Ordinal))
        {
            throw new IOException("文件哈希在准备期间变化：" + expected.FileName + "。");
        }
    }

    private void EnsureSafe(string path, string expectedRoot)
    {
        // Turns a guard refusal into an IOException, so it ends Prepare through the same catch as
        // file errors.
        var inspection = _pathGuard.Inspect(path, expectedRoot);
        if (!inspection.Ok)
        {
            throw new IOException(inspection.ChineseMessage);
        }
    }

    private static void CopyExactly(Stream source, Stream target, long expectedLength)
    {
        var remaining = expectedLength;
        var buffer = new byte[64 * 1024];
        while (remaining > 0)
        {
            // Never asks for more than remains. For 100,000 bytes with the 65,536-byte buffer, the
            // reads request 65,536 and then 34,464 bytes; a zero read before that means the source
            // was shorter than declared.
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0)
            {
                throw new EndOfStreamException("来源文件在受限复制期间提前结束。");
            }
            target.Write(buffer, 0, read);
            remaining -= read;
        }
        // Past the frozen length no further byte may exist; if one does, the source is longer than
        // declared and an error is thrown.
        if (source.ReadByte() != -1)
        {
            throw new IOException("来源文件超过冻结长度，已停止复制。");
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static DesktopBundlePreparationResult Accept(string code, string message, DesktopBundlePlan plan)
    {
        return new DesktopBundlePreparationResult(true, code, message, plan);
    }

    /// <summary>
    /// Rejections carry no plan, only optional paths left behind for recovery.
    /// </summary>
    private static DesktopBundlePreparationResult Reject(string code, string message, IReadOnlyList<string>? recoveryMaterialPaths = null)
    {
        return new DesktopBundlePreparationResult(false, code, message, RecoveryMaterialPaths: recoveryMaterialPaths);
    }
}
