using PelteRex.Core.Catalog;

namespace PelteRex.Core.Download;

/// <summary>
/// 绑定到单个经哈希核对的目录载体。任何下载计划都必须知道自己基于哪个目录修订
/// 派生——否则 UI 可能展示 A 而保存的清理/重校验路径对应的是更新后的 B，
/// 两个条目配对后破坏完整性不变式。
/// </summary>
/// <param name="Revision">绑定的目录修订。</param>
/// <param name="Sha256">绑定的载体 SHA-256。</param>
/// <param name="HashVerified">载体哈希是否与版本表核对通过。</param>
public sealed record CatalogBinding(
    string Revision,
    string Sha256,
    bool HashVerified)
{
    /// <summary>从目录加载结果构造绑定。</summary>
    /// <param name="result">目录加载结果。</param>
    /// <param name="hashVerified">是否已核对哈希。</param>
    /// <returns>该加载结果派生的绑定。</returns>
    public static CatalogBinding FromLoad(CatalogLoadResult result, bool hashVerified) =>
        new(result.Catalog?.CatalogRevision ?? string.Empty, result.ComputedSha256, hashVerified && result.Ok);
}
