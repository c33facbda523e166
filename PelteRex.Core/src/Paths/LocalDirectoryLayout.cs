using System.Collections.Generic;

namespace PelteRex.Core.Paths;

/// <summary>
/// 本机目录结构核查的结果：能否写入秘密由 <see cref="Verdict"/> 决定。
/// </summary>
public sealed record LocalDirectoryLayout(
    string Root,
    IReadOnlyList<LayoutDirectory> Directories,
    LayoutVerdict Verdict,
    IReadOnlyList<string> Notes,
    IReadOnlyList<SyncRootInfo> SyncRoots)
{
    /// <summary>含秘密的区域是否能原地使用。</summary>
    public bool SecretsAllowed => Verdict == LayoutVerdict.Ready;

    /// <summary>给设置页看的一句话，描述 <see cref="Verdict"/>。</summary>
    public string VerdictText => Verdict switch
    {
        LayoutVerdict.Ready => "目录结构可用",
        LayoutVerdict.BlockedSyncRedirection => "含秘密目录落在已知云同步根内，已阻止写入秘密",
        _ => "目录结构状态未知"
    };
}
