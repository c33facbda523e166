using System.Dynamic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>
/// Represents Registry uninstall data without exposing RegistryKey ownership to domain code.
/// Represent RegistryKey ownership 数据，避免泄漏 domain 代码。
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
/// Collects uninstall entries 和 enumeration 错误 as one 不可变 snapshot。
/// </summary>
public sealed record WindowsUninstallSnapshot(
    IReadOnlyList<WindowsUninstallEntry> Entries,
    IReadOnlyList<string> ReadErrors);
