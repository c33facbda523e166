/*
 * Plain records and enums describing desktop bundle preparation: a request lists declared files
 * with expected length and SHA-256, and a result carries a code, a message and an optional plan
 * recording the platform, staging folder, per-file outcome and which package checks were verified.
 * The records are immutable apart from init-only StagedPath.
 */
using System.Collections.Generic;

namespace PelteRex.Core.Distribution.DesktopBundle;

public enum DesktopBundlePlanState
{
    Succeeded,
    Undetermined,
    Failed,
    /// <summary>
    /// Kept apart from Succeeded, so a prepared bundle can be reported without the plan's
    /// InstallationExecuted flag being set.
    /// </summary>
    PreparedOfflineAwaitingExplicitInstallationConfirmation,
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
    Neutral,
}

public enum DesktopBundleSupportedScope
{
    SupportedWindowsX64,
    OutsideSupportedScope,
    DeclaredFileSetPathLengthHashOnly,
}

public enum DesktopBundleTrustState
{
    TrustedBySystemRoot,
    Unknown,
    NotVerified,
}

/// <summary>
/// Record value equality covers StagedPath too; because it is init-only, a staged copy is produced
/// with a with-expression rather than by mutation.
/// </summary>
public sealed record DesktopBundlePlannedFile(
    string FileName,
    string Sha256,
    long LengthBytes,
    bool DependencyManifestParsedAndPolicyChecked,
    string SourcePath)
{
    /// <summary>Set only after the staged copy is verified at its final path.</summary>
    public string? StagedPath { get; init; }
}

/// <summary>
/// Each verification outcome is its own flag rather than being folded into State, so callers can
/// see which checks passed even when State is Undetermined.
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
/// Plan and RecoveryMaterialPaths default to null, so a failed result may carry only Ok, Code and
/// the message.
/// </summary>
public sealed record DesktopBundlePreparationResult(
    bool Ok,
    string Code,
    string ChineseMessage,
    DesktopBundlePlan? Plan = null,
    IReadOnlyList<string>? RecoveryMaterialPaths = null);

public enum DesktopBundleFileRole
{
    MainPackage,
    Dependency,
    License,
}

/// <summary>One declared member of the frozen bundle, relative to the request's SourceRoot.</summary>
public sealed record DesktopBundleFileSpec(
    string FileName,
    string SourceRelativePath,
    DesktopBundleFileRole Role,
    DesktopBundlePlatform Platform,
    DesktopBundleArchitecture Architecture,
    long LengthBytes,
    string Sha256);

/// <summary>
/// The declared file set, its source folder and the staging folder that must not exist yet.
/// </summary>
public sealed record DesktopBundlePreparationRequest(
    string SourceRoot,
    string IsolatedStagingDirectory,
    DesktopBundlePlatform Platform,
    DesktopBundleArchitecture Architecture,
    IReadOnlyList<DesktopBundleFileSpec> Files);
