namespace PelteRex.Core.Paths;

/// <summary>
/// 识别云同步根（OneDrive、Dropbox 等）的探测器：含秘密的目录不得落在同步根内。
/// </summary>
public interface ICloudSyncDetector
{
    /// <summary>本机当前已确认的同步根；没有时为空列表。</summary>
    IReadOnlyList<SyncRootInfo> KnownSyncRoots();

    /// <summary>路径是否位于某个已知同步根内；命中时给出该同步根。</summary>
    bool IsInsideSyncRoot(string path, out SyncRootInfo? matched);
}
