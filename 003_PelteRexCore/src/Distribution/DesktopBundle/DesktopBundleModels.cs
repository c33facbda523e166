using System.Collections.Generic;

namespace PelteRex.Core.Distribution.DesktopBundle;

public enum DesktopBundlePlanState
{
    Succeeded,
    Undetermined,
    Failed,
}

public enum DesktopBundlePlatform
{
    Windows,
    Linux,
    Unknown,
}

public enum DesktopBundleArchitecture
{
    X64,
    Arm64,
    X86,
    Unknown,
}

public enum DesktopBundleSupportedScope
{
    SupportedWindowsX64,
    OutsideSupportedScope,
}

public enum DesktopBundleTrustState
{
    TrustedBySystemRoot,
    Unknown,
}

/// <summary>
/// Planned files with equal path, hash, size and flag compare equal.
/// </summary>
public sealed record DesktopBundlePlannedFile(
    string RelativePath,
    string PlannedSha256,
    long ByteCount,
    bool DependencyManifestParsedAndPolicyChecked);

/// <summary>
/// Nothing here ties the verification flags or InstallationExecuted to State, so each flag must be
/// checked on its own.
/// </summary>
public sealed record DesktopBundlePlan(
    DesktopBundlePlanState State,
    DesktopBundlePlatform Platform,
    DesktopBundleArchitecture Architecture,
    string SourceRoot,
    string IsolatedStagingDirectory,
    IReadOnlyList<DesktopBundlePlannedFile> Files,
    DesktopBundleSupportedScope SupportedScope,
    DesktopBundleTrustState PackageTrust,
    bool PackageFormatVerified,
    bool PackageSignatureVerified,
    bool PackageManifestArchitectureVerified,
    bool DependencyGraphParsed,
    bool RequiresExplicitInstallationConfirmation,
    bool InstallationExecuted);

/// <summary>
/// Plan and RecoveryMaterialPaths default to null, so callers must handle a result carrying
/// neither, whatever Ok holds.
/// </summary>
public sealed record DesktopBundlePreparationResult(
    bool Ok,
    string Code,
    string ChineseMessage,
    DesktopBundlePlan? Plan = null,
    IReadOnlyList<string>? RecoveryMaterialPaths = null);
