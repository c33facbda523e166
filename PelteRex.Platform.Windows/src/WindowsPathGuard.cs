/*
 * Decides whether a path may be modified, checking in a fixed order so the first failure sets the
 * rejection kind. String-level checks from PathSafety come first, then every existing component
 * from the drive root down to the path is checked for a reparse point, then optional confinement
 * to the user's profile, temp folder or extra roots, and finally to an expectedRoot. Failed
 * results carry the full path and the list of reparse components found. ResolveFinalPath
 * separately follows a link to its final target.
 */
using System.IO;
using PelteRex.Core.Download;
using PelteRex.Core.Paths;

namespace PelteRex.Platform.Windows;

/// <summary>Windows 重解析点检查，作为跨平台路径检查的补充。</summary>
public static class WindowsPathGuard
{
    /// <summary>
    /// 给定路径是否被某个重解析点包裹（含目录自身是重解析点的情况）。
    /// 删除这类目录会顺着符号链接/junction 把真实目录也删掉。
    /// </summary>
    public static PathGuardResult Inspect(string path, string? expectedRoot = null, bool requireCurrentUserScope = true, IEnumerable<string>? additionalAllowedRoots = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new PathGuardResult(false, PathRejectionKind.Empty, "路径为空。", string.Empty, Array.Empty<string>());
        }
        var stringCheck = PathSafety.InspectDownloadPath(path);
        if (stringCheck.Kind != PathRejectionKind.None)
        {
            return new PathGuardResult(false, stringCheck.Kind, stringCheck.Reason, path, Array.Empty<string>());
        }
        // Relative input is resolved against the current directory; everything below works on this
        // absolute form.
        var full = Path.GetFullPath(path);
        var linked = new List<string>();
        foreach (var component in EnumerateComponents(full))
        {
            try
            {
                // Components that do not exist yet are skipped, so a path to something not yet
                // created is checked only along its existing ancestors.
                if (!Directory.Exists(component) && !File.Exists(component))
                {
                    continue;
                }
                var attributes = File.GetAttributes(component);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    linked.Add(component);
                }
            }
            // 无法读取属性时（IOException/Unauthorized）一律按"不安全"处理，
            // 不把任何其他类型的异常静默吞掉。
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new PathGuardResult(false, PathRejectionKind.UnsafeLocation, $"无法确认路径组成部分 {component} 的文件属性，按不安全处理。", full, linked);
            }
        }
        // All components are examined before rejecting, so the message names every reparse point
        // on the path.
        if (linked.Count > 0)
        {
            return new PathGuardResult(false, PathRejectionKind.UnsafeLocation, $"路径经过链接/重解析点，已拒绝：{string.Join("、", linked)}", full, linked);
        }
        // This prefix test is purely textual, so it runs only after links have been ruled out; a
        // junction inside the profile could otherwise point anywhere.
        if (requireCurrentUserScope && !IsInCurrentUserScope(full, additionalAllowedRoots))
        {
            return new PathGuardResult(false, PathRejectionKind.CrossScope, "路径不在当前用户作用域内，已拒绝修改其他用户或系统目录。", full, linked);
        }
        // An expectedRoot that does not exist on disk yet is still enforced.
        if (!string.IsNullOrEmpty(expectedRoot))
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedRoot));
            var actual = Path.GetFullPath(full);
            // The separator is appended so that root C:\a\b does not accept C:\a\bc; a drive root
            // keeps its own. The root itself matches through the equality test.
            if (!actual.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(actual, root, StringComparison.OrdinalIgnoreCase))
            {
                return new PathGuardResult(false, PathRejectionKind.CrossScope, "实际解析路径已经离开预期目录：" + root, actual, linked);
            }
        }
        return PathGuardResult.Success(full);
    }

    public static bool IsInCurrentUserScope(string fullPath, IEnumerable<string>? additionalAllowedRoots = null)
    {
        var roots = new List<string>();
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            roots.Add(userProfile);
        }
        var temp = Path.GetTempPath();
        if (!string.IsNullOrWhiteSpace(temp))
        {
            roots.Add(temp);
        }
        if (additionalAllowedRoots is not null)
        {
            roots.AddRange(additionalAllowedRoots);
        }
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }
            // Trimming matters because the temp path normally ends in a separator; without it the
            // appended separator would double and nothing would match.
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (fullPath.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>解析 NTFS 重解析点指向的最终路径；非链接时返回自身。</summary>
    public static string ResolveFinalPath(string path)
    {
        // A path that does not exist is returned in full form without trying to resolve it.
        var full = Path.GetFullPath(path);
        if (!File.Exists(full) && !Directory.Exists(full))
        {
            return full;
        }
        try
        {
            FileSystemInfo info = File.Exists(full) ? new FileInfo(full) : new DirectoryInfo(full);
            // returnFinalTarget follows a chain of links to its end; the result is null when the
            // entry is not a link.
            var target = info.ResolveLinkTarget(returnFinalTarget: true);
            if (target is null)
            {
                return full;
            }
            return Path.GetFullPath(target.FullName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // When the target cannot be read, the caller gets the unresolved full path back.
            return full;
        }
    }

    // 沿路径逐级产出 root→full 的每个组成部分（含自身），便于单独检查链接。
    private static IEnumerable<string> EnumerateComponents(string fullPath)
    {
        // A path with no root yields no components, so no reparse check is done on it.
        var root = Path.GetPathRoot(fullPath) ?? string.Empty;
        if (root.Length == 0)
        {
            yield break;
        }
        var current = root;
        // For "C:\a\b" the loop yields "C:\a" then "C:\a\b"; the root itself is not yielded, and
        // empty parts from doubled separators are skipped.
        var remainder = fullPath[root.Length..];
        foreach (var part in remainder.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]))
        {
            if (part.Length == 0)
            {
                continue;
            }
            current = Path.Combine(current, part);
            yield return current;
        }
    }
}
