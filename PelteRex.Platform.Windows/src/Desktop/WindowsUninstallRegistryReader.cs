using System.Dynamic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>
/// Represents Registry uninstall data without exposing RegistryKey ownership to domain code.
/// </summary>
public sealed record WindowsUninstallEntry(
    string Hive,
    string View,
    string SubKeyName,
    string? ProductName,
    string? Publisher,
    string? InstalledVersion,
    string? InstallLocation);

/// <summary>
/// Collects uninstall entries and enumeration errors as one immutable snapshot.
/// </summary>
public sealed record WindowsUninstallSnapshot(
    IReadOnlyList<WindowsUninstallEntry> Entries,
    IReadOnlyList<string> ReadErrors);

/// <summary>Read-only HKCU/HKLM 32/64-bit uninstall registry reader.</summary>
public sealed class WindowsUninstallRegistryReader : IWindowsUninstallRegistry
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Reads HKLM in both registry views and HKCU once, since its Software key is shared by both
    /// views; entries seen by more than one read are added once per read and never merged.
    /// </summary>
    public WindowsUninstallSnapshot ReadInstalledApplications()
    {
        var entries = new List<WindowsUninstallEntry>();
        var errors = new List<string>();
        ReadHive(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", entries, errors);
        ReadHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", entries, errors);
        ReadHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", entries, errors);
        return new WindowsUninstallSnapshot(entries, errors);
    }

    private static void ReadHive(RegistryHive hive, RegistryView view, string hiveName, List<WindowsUninstallEntry> entries, List<string> errors)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(UninstallPath, writable: false);
            // A missing Uninstall key adds nothing and records no error.
            if (uninstall is null) return;
            foreach (var subKeyName in uninstall.GetSubKeyNames())
            {
                try
                {
                    using var item = uninstall.OpenSubKey(subKeyName, writable: false);
                    if (item is null) continue;
                    var product = item.GetValue("DisplayName") as string;
                    var publisher = item.GetValue("Publisher") as string;
                    // Entries without both a display name and a publisher cannot match a query and
                    // are skipped.
                    if (string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(publisher)) continue;
                    var installLocation = Normalize(item.GetValue("InstallLocation") as string);
                    entries.Add(new WindowsUninstallEntry(
                        hiveName,
                        view == RegistryView.Registry64 ? "Registry64" : "Registry32",
                        subKeyName,
                        product,
                        publisher,
                        Normalize(item.GetValue("DisplayVersion") as string),
                        installLocation));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    // One unreadable subkey is recorded and the loop continues; any recorded error
                    // keeps Discover from reporting Found.
                    errors.Add($"{hiveName}/{view}/{subKeyName}: {ex.GetType().Name}");
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            errors.Add($"{hiveName}/{view}: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Whitespace-only values become null and others are trimmed; DisplayName and Publisher are
    /// stored untrimmed.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Matcher for a previously downloaded package. It returns a file path only when the registry match is unique and the
/// explicitly declared executable path passes the path guard inside InstallLocation and exists. It never searches, launches, or installs.
/// </summary>
public sealed class WindowsInstalledApplicationDiscovery
{
    private readonly IWindowsUninstallRegistry _registry;

    /// <summary>
    /// Without an injected registry, the live registry is read.
    /// </summary>
    public WindowsInstalledApplicationDiscovery(IWindowsUninstallRegistry? registry = null)
    {
        _registry = registry ?? new WindowsUninstallRegistryReader();
    }

    public InstalledApplicationResult Discover(InstalledApplicationQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A malformed query is answered before any registry read.
        if (string.IsNullOrWhiteSpace(query.ProductName) ||
            string.IsNullOrWhiteSpace(query.Publisher) ||
            !IsSafeRelativeExecutable(query.ExecutableRelativePath))
        {
            return Unknown(query, "INVALID_QUERY", "产品名、发布者或显式可执行路径无效；不做模糊推断。");
        }

        var snapshot = _registry.ReadInstalledApplications();
        var matches = snapshot.Entries.Where(entry =>
            string.Equals(entry.ProductName, query.ProductName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.Publisher, query.Publisher, StringComparison.OrdinalIgnoreCase)).ToList();

        if (matches.Count == 0)
        {
            // With read errors, an empty match list may hide the entry, so it is reported as
            // incomplete rather than absent.
            var reason = snapshot.ReadErrors.Count > 0 ? "REGISTRY_READ_INCOMPLETE" : "NO_EXACT_MATCH";
            var message = snapshot.ReadErrors.Count > 0
                ? "卸载注册表读取不完整，不能诚实确认是否已安装。"
                : "HKCU/HKLM 卸载注册表中没有产品名与发布者均精确匹配的条目。";
            return Unknown(query, reason, message, matches);
        }
        // Unread entries could add a duplicate install, so read errors block Found even when a
        // match exists.
        if (snapshot.ReadErrors.Count > 0)
        {
            return Unknown(query, "REGISTRY_READ_INCOMPLETE", "卸载注册表读取不完整，无法排除遗漏或重复安装实例。", matches);
        }

        var verified = new List<(WindowsUninstallEntry Entry, string Executable)>();
        foreach (var entry in matches)
        {
            if (string.IsNullOrWhiteSpace(entry.InstallLocation) || !Path.IsPathFullyQualified(entry.InstallLocation)) continue;
            string executable;
            try
            {
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry.InstallLocation));
                // Example: root "C:\App" and "bin\app.exe" give "C:\App\bin\app.exe"; IsWithin
                // then re-checks containment after normalization.
                executable = Path.GetFullPath(Path.Combine(root, query.ExecutableRelativePath));
                if (!IsWithin(executable, root)) continue;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (!WindowsPathGuard.Inspect(executable, entry.InstallLocation, false, null).Ok) continue;
            if (!File.Exists(executable)) continue;
            verified.Add((entry, executable));
        }

        // More than one registry match is ambiguous even if only one of them yields a verified
        // executable.
        if (matches.Count > 1 || verified.Count > 1)
        {
            return new InstalledApplicationResult(
                InstalledApplicationStatus.Ambiguous, null, null, query.DownloadedVersion,
                "AMBIGUOUS_EXACT_MATCH", "存在多个产品名与发布者精确匹配的卸载条目；不猜测应使用哪一个安装实例。", matches);
        }
        if (verified.Count != 1)
        {
            return Unknown(query, "EXPLICIT_EXECUTABLE_NOT_CONFIRMED", "注册表条目存在，但无法在 InstallLocation 下确认显式指定的非链接可执行文件；不以下载文件名或桌面快捷方式替代。", matches);
        }
        var selected = verified[0];
        return new InstalledApplicationResult(
            InstalledApplicationStatus.Found,
            selected.Executable,
            selected.Entry.InstalledVersion,
            query.DownloadedVersion,
            "FOUND_EXACT",
            "已从卸载注册表精确匹配产品与发布者，并确认显式指定的安装目录内可执行文件。已安装版本与已下载版本分别报告。",
            matches);
    }

    private static InstalledApplicationResult Unknown(InstalledApplicationQuery query, string reasonCode, string message, IReadOnlyList<WindowsUninstallEntry>? matches = null)
    {
        // Installed version is reported only when exactly one entry matched.
        return new InstalledApplicationResult(
            InstalledApplicationStatus.Unknown,
            null,
            matches is { Count: 1 } ? matches[0].InstalledVersion : null,
            query.DownloadedVersion,
            reasonCode,
            message,
            matches ?? Array.Empty<WindowsUninstallEntry>());
    }

    /// <summary>
    /// Accepts only relative .exe paths with no empty, "." or ".." segments; "bin\app.exe" passes,
    /// "..\app.exe" and "\app.exe" fail.
    /// </summary>
    private static bool IsSafeRelativeExecutable(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathFullyQualified(path) ||
            !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)) return false;
        return path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.None)
            .All(segment => segment.Length > 0 && segment != "." && segment != "..");
    }

    private static bool IsWithin(string path, string root)
    {
        // The added separator keeps sibling folders out: "C:\Apps\x.exe" is not within "C:\App".
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
