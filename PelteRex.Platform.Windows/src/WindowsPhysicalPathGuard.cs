/*
 * Adapts WindowsPathGuard.Inspect to Core's IPhysicalPathGuard with the current-user scope check
 * turned off, so only the string, reparse-point and expectedRoot checks apply; a rejection passes
 * on the message, resolved path and reparse-point list.
 */
using PelteRex.Core.Download;
using PelteRex.Core.Paths;

namespace PelteRex.Platform.Windows;

/// <summary>
/// 将平台路径检查结果映射到跨平台路径安全接口。Core 不直接依赖 WindowsPathGuard，
/// 也不复制路径规范化规则；真正的 NTFS 重解析点检查留在 Windows 项目中。
/// </summary>
public sealed class WindowsPhysicalPathGuard : IPhysicalPathGuard
{
    public static readonly WindowsPhysicalPathGuard Instance = new();

    public PhysicalPathCheck Inspect(string path, string? expectedRoot = null)
    {
        var result = WindowsPathGuard.Inspect(path, expectedRoot, requireCurrentUserScope: false);
        return result.Ok
            ? PhysicalPathCheck.Success(result.ResolvedPath)
            : PhysicalPathCheck.Reject(result.ChineseMessage, result.ResolvedPath, result.ReparsePoints);
    }
}
