/*
 * Checks a path before use by normalizing it and examining each existing prefix from the root
 * down. Any prefix whose attributes include `ReparsePoint` is collected. The path is rejected if
 * one was found or if an attribute read fails. Only after that is the full path tested for
 * containment in an optional expected root. Each result carries the normalized path, and the guard
 * keeps no state between calls.
 */
using System.Collections.Generic;
using System.IO;

namespace PelteRex.Core.Paths;

/// <summary>
/// 物理路径核查的判定结果。
/// </summary>
/// <param name="Ok">是否通过：不含重解析点，且未离开预期根目录。</param>
/// <param name="ChineseMessage">未通过时面向使用者的说明；通过时为空。</param>
/// <param name="ReparsePoints">已知的符号链接/联接/目录重解析点路径。</param>
/// <param name="ResolvedPath">核查后的完整路径。</param>
public sealed record PhysicalPathCheck(bool Ok, string ChineseMessage, IReadOnlyList<string> ReparsePoints, string? ResolvedPath)
{
    /// <summary>
    /// Success always carries an empty message and an empty reparse list.
    /// </summary>
    public static PhysicalPathCheck Success(string resolvedPath) => new(true, string.Empty, Array.Empty<string>(), resolvedPath);

    /// <summary>
    /// A null reparse list becomes an empty one, so callers never have to null-check it.
    /// </summary>
    public static PhysicalPathCheck Reject(string message, string? path, IReadOnlyList<string>? reparsePoints = null) => new(false, message, reparsePoints ?? Array.Empty<string>(), path);
}

/// <summary>
/// 最小的重解析点感知核查。
/// </summary>
/// <remarks>
/// <para>这里只回答两个问题：路径是否经过符号链接/联接/目录重解析点，
/// 以及目标是否已经不在预期根目录内——两者任一命中都判定为越界。</para>
/// </remarks>
public sealed class ReparseAwarePathGuard : IPhysicalPathGuard
{
    /// <summary>默认实例；核查本身无状态，可共享。</summary>
    public static readonly ReparseAwarePathGuard Instance = new();

    /// <inheritdoc />
    public PhysicalPathCheck Inspect(string path, string? expectedRoot = null)
    {
        // Blank input is rejected before `GetFullPath`, which throws on an empty string, and the
        // resolved path is reported as empty.
        if (string.IsNullOrWhiteSpace(path))
        {
            return PhysicalPathCheck.Reject("路径为空。", string.Empty);
        }

        string fullPath = Path.GetFullPath(path);
        var reparse = new List<string>();

        // The loop does not stop at the first reparse point, so the rejection lists all of them
        // found.
        foreach (string component in EnumerateComponents(fullPath))
        {
            try
            {
                bool isDirectory = Directory.Exists(component);
                bool isFile = File.Exists(component);
                if (!isDirectory && !isFile)
                {
                    // Missing components are skipped, so a path whose tail does not exist yet can
                    // still pass.
                    continue; // 路径组成部分本身不存在——越界与否由下面的根范围检查回答
                }

                FileAttributes attributes = File.GetAttributes(component);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    reparse.Add(component);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The reparse points collected before the failure are still returned with the
                // rejection.
                return PhysicalPathCheck.Reject($"无法确认路径组成部分 {component} 的文件属性，按不安全处理。", fullPath, reparse);
            }
        }

        // Links are reported before the root test, so a path that both passes through a link and
        // leaves the root is rejected for the link.
        if (reparse.Count > 0)
        {
            return PhysicalPathCheck.Reject("路径经过链接/重解析点，已拒绝：" + string.Join("、", reparse), fullPath, reparse);
        }

        // A null or blank expected root skips the containment test entirely.
        if (!string.IsNullOrWhiteSpace(expectedRoot))
        {
            // Trimming first and then appending exactly one separator keeps C:\data2 from counting
            // as inside C:\data; a drive root keeps its own separator. The match ignores case on
            // every platform.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedRoot));
            // The test is purely textual on normalized paths: C:\data\..\other has already become
            // C:\other and is rejected, while a path equal to the root C:\data passes through the
            // `Equals` branch.
            bool inside = fullPath.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase);
            if (!inside)
            {
                return PhysicalPathCheck.Reject("目标已离开预期目录：" + root, fullPath);
            }
        }

        return PhysicalPathCheck.Success(fullPath);
    }

    /// <summary>
    /// 枚举完整路径每一层组成部分。
    /// </summary>
    /// <remarks>
    /// 按 <see cref="Path.GetPathRoot"/> 切出根前缀、再逐级追加相对部分——加入的
    /// 永远是非空的相对名，拼出的路径从不出现重复分隔符。
    /// </remarks>
    public static IEnumerable<string> EnumerateComponents(string fullPath)
    {
        // A path with no root prefix is yielded once, whole.
        string root = Path.GetPathRoot(fullPath) ?? string.Empty;
        if (root.Length == 0)
        {
            yield return fullPath;
            yield break;
        }

        string current = root; // 形如 "C:\"、"/" 或 "\\server\share\"
        // For C:\a\b this yields C:\a and then C:\a\b; the root prefix itself is never yielded, so
        // its attributes are never inspected.
        string relative = fullPath[root.Length..];
        foreach (string component in relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            yield return current;
        }
    }
}
