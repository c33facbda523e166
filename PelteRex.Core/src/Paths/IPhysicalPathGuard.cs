namespace PelteRex.Core.Paths;

/// <summary>
/// 物理路径核查：路径不得经过链接/重解析点，给出 <paramref name="expectedRoot"/> 时也不得离开它。
/// </summary>
public interface IPhysicalPathGuard
{
    /// <summary>核查路径；未给预期根目录时只做链接检查。</summary>
    PhysicalPathCheck Inspect(string path, string? expectedRoot = null);
}
