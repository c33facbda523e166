namespace PelteRex.Core.Paths;

/// <summary>已知用途的一条专属目录记录：名字、路径与所属类别。</summary>
public sealed record LayoutDirectory(string Name, string Path, PathClass PathClass);
