/*
 * Sync detector that reports no sync roots and matches no path, so a layout built with it always
 * gets the `Ready` verdict.
 */
namespace PelteRex.Core.Paths;

/// <summary>
/// 确定性的"未发现同步根"实现：不报告任何同步根，也不认定任何路径位于同步根内。
/// </summary>
public sealed class NoCloudSyncDetector : ICloudSyncDetector
{
    public static readonly NoCloudSyncDetector Instance = new();

    /// <inheritdoc />
    public IReadOnlyList<SyncRootInfo> KnownSyncRoots() => Array.Empty<SyncRootInfo>();

    /// <inheritdoc />
    public bool IsInsideSyncRoot(string path, out SyncRootInfo? matched)
    {
        matched = null;
        return false;
    }
}
