/*
 * Holds the outcome of loading the catalog at startup, with the loaded document taken from Load
 * and ReadOnly simply the inverse of Ready.
 */
using System.Text.Json;

namespace PelteRex.Core.Catalog;

public sealed record CatalogStartupResult(
    CatalogStartupState State,
    bool Ready,
    string Path,
    CatalogLoadResult Load,
    string ChineseTitle,
    string ChineseDetail,
    IReadOnlyList<string> Problems)
{
    public AgentCatalogDocument? Catalog => Load.Catalog;
    public bool ReadOnly => !Ready;

    /// <summary>
    /// Every state not listed here, including undefined enum values, gets the revision-mismatch
    /// label.
    /// </summary>
    public string StateText => State switch
    {
        CatalogStartupState.Ready => "目录可用",
        CatalogStartupState.PathEmpty => "目录路径为空",
        CatalogStartupState.MissingFile => "目录文件缺失",
        CatalogStartupState.Unreadable => "目录文件无法读取",
        CatalogStartupState.MalformedJson => "目录文件损坏",
        CatalogStartupState.StructureInvalid => "目录结构不完整",
        _ => "目录与冻结修订不一致"
    };
}
