/*
 * Finds the model catalog file: a non-blank environment override wins and is made absolute;
 * otherwise the file sits in a data folder beside the running program.
 */
namespace PelteRex.App.Startup;

/// <summary>模型目录文件的定位：优先取环境变量覆盖路径，否则用程序目录下的 data 子目录。</summary>
public static class CatalogData
{
    public const string FileName = "PELTEREX_AGENT_CATALOG_v0.5.json";
    public const string OverrideVariable = "PELTEREX_CATALOG_PATH";

    public static string ResolveCatalogPath()
    {
        string? overridePath = Environment.GetEnvironmentVariable(OverrideVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // A relative override is resolved against the current working directory, not the
            // program folder.
            return Path.GetFullPath(overridePath);
        }

        return Path.Combine(AppContext.BaseDirectory, "data", FileName);
    }
}
