/*
 * Finds the agent source-candidates file the same way: a non-blank override variable comes back as
 * a full path; otherwise the fixed file name is used under the program's data folder.
 */
namespace PelteRex.App.Startup;

/// <summary>来源目录文件的定位：优先取环境变量覆盖路径，否则用程序目录下的 data 子目录。</summary>
public static class SourceDirectoryData
{
    public const string FileName = "PELTEREX_AGENT_SOURCE_CANDIDATES_v1.json";
    public const string OverrideVariable = "PELTEREX_SOURCE_DIRECTORY_PATH";

    public static string ResolveSourcePath()
    {
        string? overridePath = Environment.GetEnvironmentVariable(OverrideVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.GetFullPath(overridePath);
        }

        return Path.Combine(AppContext.BaseDirectory, "data", FileName);
    }
}
