/*
 * Fixes one absolute root for the app and derives each of its directories as a fixed subfolder
 * under it. `Resolve` chooses the root, and `Describe` pairs each directory with a class that the
 * layout builder uses to decide what a sync-root match means. `DescribeClass` and `ToChineseList`
 * build user-facing text.
 */
using System.Collections.Generic;
using System.IO;

namespace PelteRex.Core.Paths;

public sealed class PelteRexPaths
{
    /// <summary>
    /// 显式本机测试根的环境变量名。
    /// 正常情况下不设置它，采用默认的本机应用数据目录。
    /// </summary>
    public const string HomeOverrideVariable = "PELTEREX_HOME";

    /// <summary>
    /// The constructor is private, so `Resolve` is the only way in, and it always passes a path
    /// that has been through `GetFullPath`.
    /// </summary>
    private PelteRexPaths(string root)
    {
        Root = root;
    }

    /// <summary>本机根目录。</summary>
    public string Root { get; }

    /// <summary>
    /// Each directory property is recomputed from `Root` on every call; for example, a root of
    /// D:\Data\PelteRex gives D:\Data\PelteRex\config.
    /// </summary>
    public string SettingsDirectory => Combine("config");

    public string LogsDirectory => Combine("logs");

    public string DiagnosticsDirectory => Combine("diagnostics");

    public string JournalDirectory => Combine("journal");

    public string BackupsDirectory => Combine("backups");

    public string StagingDirectory => Combine("staging");

    public string DownloadsDirectory => Combine("downloads");

    public string RecordsDirectory => Combine("records");

    public string StateDirectory => Combine("state");

    /// <summary>把多个段依次拼到根目录下。</summary>
    public string Combine(params string[] segments)
    {
        // With no segments the result is `Root` unchanged. `Path.Combine` drops everything before
        // a rooted segment, so an absolute segment would escape `Root`.
        string result = Root;
        foreach (string segment in segments)
        {
            result = Path.Combine(result, segment);
        }

        return result;
    }

    /// <summary>
    /// 解析本机根目录。
    /// </summary>
    /// <param name="overrideRoot">显式根目录（测试注入）。</param>
    /// <param name="localAppDataProvider">取本机应用数据目录；测试可注入以独立于真实环境。</param>
    public static PelteRexPaths Resolve(string? overrideRoot = null, Func<string>? localAppDataProvider = null)
    {
        // Precedence is the explicit argument, then PELTEREX_HOME, then local application data.
        // Whitespace-only values count as unset.
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            return new PelteRexPaths(Path.GetFullPath(overrideRoot));
        }

        // The variable is read on every call, so a change takes effect on the next `Resolve`.
        string? environmentOverride = Environment.GetEnvironmentVariable(HomeOverrideVariable);
        if (!string.IsNullOrWhiteSpace(environmentOverride))
        {
            return new PelteRexPaths(Path.GetFullPath(environmentOverride));
        }

        // The provider is only consulted when neither override is set.
        string localAppData = localAppDataProvider is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localAppDataProvider();

        // An empty or whitespace provider result throws rather than producing a root relative to
        // the current directory.
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            throw new InvalidOperationException("无法定位本机应用数据目录：LOCALAPPDATA 为空。");
        }

        // For example, a local application data folder of D:\Data gives the root D:\Data\PelteRex.
        return new PelteRexPaths(Path.GetFullPath(Path.Combine(localAppData, "PelteRex")));
    }

    /// <summary>列出当前已知的专属目录及其所属类别，供校验与展示共用。</summary>
    public IReadOnlyList<LayoutDirectory> Describe() =>
    [
        new LayoutDirectory("settings", SettingsDirectory, PathClass.Private),
        new LayoutDirectory("logs", LogsDirectory, PathClass.Local),
        new LayoutDirectory("diagnostics", DiagnosticsDirectory, PathClass.Local),
        new LayoutDirectory("journal", JournalDirectory, PathClass.Private),
        new LayoutDirectory("backups", BackupsDirectory, PathClass.SecretBearing),
        new LayoutDirectory("staging", StagingDirectory, PathClass.SecretBearing),
        new LayoutDirectory("downloads", DownloadsDirectory, PathClass.Local),
        new LayoutDirectory("records", RecordsDirectory, PathClass.Private),
        new LayoutDirectory("state", StateDirectory, PathClass.Private)
    ];

    /// <summary>
    /// Returns only the root, not any subdirectory.
    /// </summary>
    public override string ToString() => Root;

    /// <summary>
    /// Any class other than `SecretBearing` and `Private`, including `Local`, gets the ordinary
    /// label.
    /// </summary>
    internal static string DescribeClass(PathClass pathClass) => pathClass switch
    {
        PathClass.SecretBearing => "可能含秘密",
        PathClass.Private => "本机私有",
        _ => "本机普通"
    };

    /// <summary>
    /// Joins items with the Chinese enumeration comma, so a, b and c give "a、b、c" and an empty
    /// sequence gives an empty string. The separator depends on the text built so far, so leading
    /// empty items add no separator.
    /// </summary>
    internal static string ToChineseList(IEnumerable<string> items)
    {
        var sb = new System.Text.StringBuilder();
        foreach (string item in items)
        {
            if (sb.Length > 0)
            {
                sb.Append('、');
            }

            sb.Append(item);
        }

        return sb.ToString();
    }
}
