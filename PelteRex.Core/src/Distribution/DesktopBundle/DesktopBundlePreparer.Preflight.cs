/*
 * Validates a Windows x64 bundle preparation request in a fixed order and stops at the first
 * failure with a coded rejection. The request and target are checked first, then the two roots,
 * then each member in list order for shape, unique name, location and content. Each member that
 * passes becomes a planned file. The plan is returned only when the whole list passes and exactly
 * one main package is present.
 */
namespace PelteRex.Core.Distribution.DesktopBundle;

public sealed partial class DesktopBundlePreparer
{
    /// <summary>
    /// Checks the request without writing anything: a Windows x64 target, full source and staging
    /// paths that pass the guard, a staging folder that does not exist yet and does not overlap the
    /// source, and for every member a valid shape, a source inside the root, a unique name, and the
    /// declared length and SHA-256. Exactly one main package is required.
    /// </summary>
    private DesktopBundlePreparationResult Preflight(DesktopBundlePreparationRequest request)
    {
        // The null-conditional makes a null request fail here as BAD_REQUEST instead of throwing.
        if (request?.Files is null || request.Files.Count == 0
            || string.IsNullOrWhiteSpace(request.SourceRoot) || string.IsNullOrWhiteSpace(request.IsolatedStagingDirectory))
        {
            return Reject("BAD_REQUEST", "准备请求缺少来源目录、隔离暂存目录或文件清单。");
        }
        // IsDefined rejects integers cast to these enum types that match no declared member.
        if (!Enum.IsDefined(request.Platform) || !Enum.IsDefined(request.Architecture))
        {
            return Reject("BAD_TARGET_ENUM", "目标平台或架构枚举无效。");
        }
        if (request.Platform != DesktopBundlePlatform.Windows || request.Architecture != DesktopBundleArchitecture.X64)
        {
            return Reject("OUTSIDE_SUPPORTED_SCOPE", "当前只准备 Windows x64 的声明文件集合。");
        }
        try
        {
            // Both paths are made full and their trailing separator is trimmed. A root given with
            // or without a final slash then yields the same parent and compares alike in the
            // overlap test.
            var sourceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.SourceRoot));
            var stagingRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.IsolatedStagingDirectory));
            // GetDirectoryName is null for a volume root, so staging directly at a drive root is
            // rejected as BAD_ROOT.
            var stagingParent = Path.GetDirectoryName(stagingRoot);
            if (stagingParent is null || !Directory.Exists(sourceRoot) || !Directory.Exists(stagingParent))
            {
                return Reject("BAD_ROOT", "来源目录或隔离暂存目录的上级目录不存在。");
            }
            // Each root is inspected against itself. When both inspections fail, the source
            // message is the one reported.
            var sourceInspection = _pathGuard.Inspect(sourceRoot, sourceRoot);
            var parentInspection = _pathGuard.Inspect(stagingParent, stagingParent);
            if (!sourceInspection.Ok || !parentInspection.Ok)
            {
                return Reject("UNSAFE_ROOT", sourceInspection.Ok ? parentInspection.ChineseMessage : sourceInspection.ChineseMessage);
            }
            // A file at the staging path blocks it too, because the staging folder must be new.
            if (Directory.Exists(stagingRoot) || File.Exists(stagingRoot))
            {
                return Reject("STAGING_EXISTS", "隔离暂存目录已存在；只使用本次操作新建的目录，不合并已有内容。");
            }
            if (Overlaps(sourceRoot, stagingRoot))
            {
                return Reject("STAGING_OVERLAPS_SOURCE", "隔离暂存目录不能与来源目录相同或互相包含。");
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var planned = new List<DesktopBundlePlannedFile>();
            foreach (var file in request.Files)
            {
                if (file is null)
                {
                    return Reject("BAD_MEMBER", "文件清单含空条目。");
                }
                var shape = ValidateShape(file, request.Platform, request.Architecture);
                if (shape is not null)
                {
                    return shape;
                }
                // Names compare case-insensitively, as Windows does, so two members never share
                // one staged path.
                if (!names.Add(file.FileName))
                {
                    return Reject("DUPLICATE_MEMBER", "文件清单含重复文件名：" + file.FileName + "。");
                }
                // The checks short-circuit in order: the source is resolved under the root, then
                // passed through the path guard, then checked to exist.
                if (!TryResolveSource(sourceRoot, file, out var sourcePath) || !_pathGuard.Inspect(sourcePath, sourceRoot).Ok || !File.Exists(sourcePath))
                {
                    return Reject("BAD_SOURCE_PATH", "来源文件不在来源目录内、经过链接或不存在：" + file.FileName + "。");
                }
                // Length is compared first, so a wrong-sized file is rejected without hashing. The
                // hash string must equal the declared one exactly, case included.
                if (new FileInfo(sourcePath).Length != file.LengthBytes || !string.Equals(ComputeSha256(sourcePath), file.Sha256, StringComparison.Ordinal))
                {
                    return Reject("SOURCE_MISMATCH", "来源文件的长度或 SHA-256 与冻结值不一致：" + file.FileName + "。");
                }
                planned.Add(new DesktopBundlePlannedFile(file.FileName, file.Sha256, file.LengthBytes, false, sourcePath));
            }
            // This count runs only after every member has passed, so a list with zero or two main
            // packages is still checked in full first. Null members were already rejected, so f is
            // never null here.
            if (request.Files.Count(f => f.Role == DesktopBundleFileRole.MainPackage) != 1)
            {
                return Reject("MAIN_PACKAGE_COUNT", "文件清单必须恰好包含一个主包。");
            }
            return Accept("PREFLIGHT_PASSED", "声明文件集合的路径、长度和 SHA-256 预检通过；尚未复制。",
                BuildPlan(DesktopBundlePlanState.Undetermined, request, sourceRoot, stagingRoot, planned));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Nothing was written, so there is no recovery material.
            return Reject("PREFLIGHT_FAILED", "预检无法读取来源或目标路径，未复制任何文件：" + ex.Message);
        }
    }
}
