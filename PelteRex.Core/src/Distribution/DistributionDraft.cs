/*
 * Immutable records describe a distribution draft: package files and companion files, each with
 * source, path, size, SHA-256 text, role and redistribution approval, gathered into a versioned
 * inventory. A separate result record reports a publish attempt's outcome.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelteRex.Core.Distribution;

public sealed record DistributionDraftItem(
    string SourceId,
    string RelativePath,
    string FileName,
    long SizeBytes,
    string Sha256,
    string Role,
    bool FullDesktopPackage,
    bool RedistributionApproved,
    string ApprovalReference);

/// <summary>
/// Mirrors the package item except for the desktop-package flag.
/// </summary>
public sealed record DistributionDraftCompanionFile(
    string SourceId,
    string RelativePath,
    string FileName,
    long SizeBytes,
    string Sha256,
    string Role,
    bool RedistributionApproved,
    string ApprovalReference);

public sealed record DistributionDraftInventory(
    int SchemaVersion,
    DateTimeOffset CreatedAtUtc,
    string Scope,
    bool DevelopmentEnvironmentIncluded,
    DistributionDraftItem[] Packages,
    DistributionDraftCompanionFile[] CompanionFiles,
    bool OfflineInstallComplete,
    string InstallCompletenessNote);

public sealed record DistributionPublishResult(
    bool Ok,
    string Code,
    string ChineseMessage,
    string? OutputPath = null)
{
    /// <summary>
    /// The output path is resolved against the current working directory at creation, so a relative
    /// path is fixed here; null or empty throws.
    /// </summary>
    public static DistributionPublishResult Success(string code, string message, string outputPath) =>
        new(true, code, message, Path.GetFullPath(outputPath));

    /// <summary>
    /// Failures carry no output path.
    /// </summary>
    public static DistributionPublishResult Failure(string code, string message) =>
        new(false, code, message);
}
