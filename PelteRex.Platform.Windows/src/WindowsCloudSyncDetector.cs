using System.Text.Json;
using Microsoft.Win32;
using PelteRex.Core.Paths;

namespace PelteRex.Platform.Windows;

/// <summary>
/// 列出本机已知的云同步根（OneDrive、Dropbox、iCloud 以及在资源管理器同步根管理器中登记的提供方），
/// 并判断路径是否位于其中。它在启动路径上运行：任何读取失败只让该来源不贡献同步根，从不抛出。
/// </summary>
public sealed class WindowsCloudSyncDetector : ICloudSyncDetector
{
    private const string OneDriveAccountsKey = @"Software\Microsoft\OneDrive\Accounts";
    private const string SyncRootManagerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    /// <summary>
    /// Read afresh on every call, so a sync client signed in after start-up is still seen. Roots
    /// are listed once each, compared case-insensitively after full-path normalization.
    /// </summary>
    public IReadOnlyList<SyncRootInfo> KnownSyncRoots()
    {
        var roots = new List<SyncRootInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? path, string source)
        {
            var normalized = Normalize(path);
            if (normalized is not null && seen.Add(normalized))
            {
                roots.Add(new SyncRootInfo(normalized, source));
            }
        }

        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            Guard(() => Add(Environment.GetEnvironmentVariable(variable), "OneDrive"));
        }
        if (OperatingSystem.IsWindows())
        {
            Guard(() => ReadOneDriveAccounts(Add));
            Guard(() => ReadSyncRootManager(Add));
        }
        foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
        {
            Guard(() => ReadDropboxInfo(Path.Combine(Environment.GetFolderPath(folder), "Dropbox", "info.json"), Add));
        }
        Guard(() =>
        {
            // iCloud for Windows keeps its drive folder directly under the profile.
            var iCloud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive");
            if (Directory.Exists(iCloud))
            {
                Add(iCloud, "iCloud Drive");
            }
        });
        return roots;
    }

    /// <summary>
    /// A root matches itself and anything below it ("root + separator"), ignoring case; a sibling
    /// such as "OneDrive2" does not match "OneDrive". Unusable input answers false.
    /// </summary>
    public bool IsInsideSyncRoot(string path, out SyncRootInfo? matched)
    {
        matched = null;
        var full = Normalize(path);
        if (full is null)
        {
            return false;
        }
        foreach (var root in KnownSyncRoots())
        {
            // A drive root keeps its separator after trimming, so it is not doubled.
            var prefix = Path.EndsInDirectorySeparator(root.Path) ? root.Path : root.Path + Path.DirectorySeparatorChar;
            if (string.Equals(full, root.Path, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                matched = root;
                return true;
            }
        }
        return false;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ReadOneDriveAccounts(Action<string?, string> add)
    {
        using var accounts = Registry.CurrentUser.OpenSubKey(OneDriveAccountsKey, writable: false);
        if (accounts is null) return;
        foreach (var name in accounts.GetSubKeyNames())
        {
            Guard(() =>
            {
                using var account = accounts.OpenSubKey(name, writable: false);
                add(account?.GetValue("UserFolder") as string, "OneDrive");
            });
        }
    }

    /// <summary>
    /// Each provider key is named "Provider!SID!Account"; its UserSyncRoots values hold the root
    /// folders. The provider part names the source.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ReadSyncRootManager(Action<string?, string> add)
    {
        using var manager = Registry.LocalMachine.OpenSubKey(SyncRootManagerKey, writable: false);
        if (manager is null) return;
        foreach (var name in manager.GetSubKeyNames())
        {
            Guard(() =>
            {
                using var userRoots = manager.OpenSubKey(name + @"\UserSyncRoots", writable: false);
                if (userRoots is null) return;
                var source = name.Split('!')[0];
                foreach (var valueName in userRoots.GetValueNames())
                {
                    add(userRoots.GetValue(valueName) as string, source.Length == 0 ? name : source);
                }
            });
        }
    }

    /// <summary>Dropbox lists its personal and business folders as objects carrying a "path".</summary>
    private static void ReadDropboxInfo(string infoPath, Action<string?, string> add)
    {
        if (!File.Exists(infoPath)) return;
        using var document = JsonDocument.Parse(File.ReadAllText(infoPath));
        if (document.RootElement.ValueKind != JsonValueKind.Object) return;
        foreach (var account in document.RootElement.EnumerateObject())
        {
            if (account.Value.ValueKind == JsonValueKind.Object
                && account.Value.TryGetProperty("path", out var folder)
                && folder.ValueKind == JsonValueKind.String)
            {
                add(folder.GetString(), "Dropbox");
            }
        }
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Guard(Action read)
    {
        try
        {
            read();
        }
        catch (Exception)
        {
            // Never throw on the start-up path: an unreadable source contributes no root.
        }
    }
}
