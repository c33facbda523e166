/*
 * Holds three flags the caller has checked before building an adapter fixture. MissingConditions
 * returns one Chinese message for each false flag, in declaration order, and an empty list when
 * all three hold.
 */
namespace PelteRex.Core.Config;

/// <summary>夹具证据条件：建立适配夹具所需（缺一不可）。由调用方逐项核实并传入。</summary>
public sealed record AdapterFixtureConditions(
    bool VersionAndArchitectureFrozen,
    bool ConfigPathAndFormatKnown,
    bool FieldOwnershipDeclared)
{
    public IReadOnlyList<string> MissingConditions()
    {
        var missing = new List<string>();
        if (!VersionAndArchitectureFrozen) missing.Add("具体版本与 Windows 架构未冻结");
        if (!ConfigPathAndFormatKnown) missing.Add("原生配置路径与格式未核实");
        if (!FieldOwnershipDeclared) missing.Add("受控字段与保留区未声明");
        return missing;
    }
}
