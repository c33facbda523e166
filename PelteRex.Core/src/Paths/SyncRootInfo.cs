namespace PelteRex.Core.Paths;

/// <summary>
/// 一个已被确认的云同步根目录：路径与来源名。
/// </summary>
public sealed record SyncRootInfo(string Path, string Source);
