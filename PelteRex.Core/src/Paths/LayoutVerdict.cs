namespace PelteRex.Core.Paths;

/// <summary>本机目录结构核查的结论。</summary>
public enum LayoutVerdict
{
    /// <summary>目录结构可用，可以写入秘密。</summary>
    Ready,

    /// <summary>含秘密目录落在已知云同步根内，禁止写入秘密。</summary>
    BlockedSyncRedirection
}
