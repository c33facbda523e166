using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Distribution;

/// <summary>
/// 本地下载任务快照：签名目录信封（恢复时重新核对）与按产品标识记录的断点下载任务。
/// </summary>
public sealed record DistributionTaskSnapshot(
    string SignedEnvelope,
    IReadOnlyDictionary<string, ResumableDownloadRequest> Tasks);

/// <summary>
/// Keeps the task snapshot in "distribution-tasks.dpapi", protected with DPAPI for the current
/// user. The protection exists only on Windows: elsewhere, and when the bytes cannot be
/// unprotected, Read and Save throw IOException, which the update controller catches.
/// </summary>
public sealed class DistributionTaskStore(string path)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PELTEREX-DISTRIBUTION-TASKS-V1");

    /// <summary>
    /// A missing file means no tasks. A damaged file throws instead of returning null.
    /// </summary>
    public DistributionTaskSnapshot? Read()
    {
        if (!File.Exists(path)) return null;
        var json = new UTF8Encoding(false, true).GetString(Unprotect(File.ReadAllBytes(path)));
        DistributionCatalogCodec.RejectDuplicateProperties(json);
        var snapshot = JsonSerializer.Deserialize<DistributionTaskSnapshot>(json, DistributionCatalogCodec.JsonOptions);
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.SignedEnvelope) || snapshot.Tasks is null)
            throw new IOException("本地任务索引损坏。");
        return snapshot;
    }

    /// <summary>
    /// Writes a unique temp file, flushes it and moves it over the old one, so readers see either
    /// the old snapshot or the new one.
    /// </summary>
    public void Save(DistributionTaskSnapshot snapshot)
    {
        var protectedBytes = Protect(JsonSerializer.SerializeToUtf8Bytes(snapshot, DistributionCatalogCodec.JsonOptions));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        FileTransactionJournalStore.ReplaceViaTemp(path, path + "." + Guid.NewGuid().ToString("N") + ".tmp", protectedBytes);
    }

    /// <summary>
    /// Verifies the stored envelope like a fresh one. An authentic, non-replayed catalog that has
    /// only expired is still accepted, so its partial downloads can be cleaned up; one issued in
    /// the future, or failing any other check, is not.
    /// </summary>
    public static CatalogVerification VerifyForRecovery(
        string signedEnvelope,
        IReadOnlyCollection<DistributionTrustAnchor> anchors,
        DateTimeOffset now,
        CatalogCheckpoint? checkpoint)
    {
        var result = DistributionCatalogCodec.Verify(signedEnvelope, anchors, now, checkpoint);
        if (result.Code != "CATALOG_EXPIRED") return result;
        DistributionCatalog? catalog;
        try
        {
            // The signature was already verified; the payload is read only for its issue time.
            var envelope = JsonSerializer.Deserialize<DistributionEnvelope>(signedEnvelope, DistributionCatalogCodec.JsonOptions);
            catalog = JsonSerializer.Deserialize<DistributionCatalog>(Convert.FromBase64String(envelope!.PayloadBase64), DistributionCatalogCodec.JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or NullReferenceException) { return result; }
        if (catalog is null || catalog.ExpiresAtUtc > now) return result;
        // Verified again at its own issue time: every check except expiry applies, replay included.
        var recovered = DistributionCatalogCodec.Verify(signedEnvelope, anchors, catalog.IssuedAtUtc, checkpoint);
        return recovered.Accepted
            ? recovered with { Code = "RECOVERED_EXPIRED_CATALOG", ChineseMessage = "已过期但签名可信的目录，仅用于恢复任务身份和取消清理；不能继续下载或打开安装器。" }
            : recovered;
    }

    /// <summary>
    /// True when the task was made for exactly this release: version, length, SHA-256, file name,
    /// one of its download URLs, and a destination ending in product/version/architecture.
    /// </summary>
    public static bool MatchesRelease(ResumableDownloadRequest request, DesktopRelease release) =>
        request.Version == release.Version
        && request.ExpectedBytes == release.SizeBytes
        && request.Sha256 == release.Sha256
        && request.FileName == release.FileName
        && release.DownloadUrls.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var url) && url.AbsoluteUri == request.SourceUri.AbsoluteUri)
        && Path.TrimEndingDirectorySeparator(request.DestinationDirectory).EndsWith(
            Path.DirectorySeparatorChar + Path.Combine(release.ProductId, release.Version, release.Architecture), StringComparison.Ordinal);

    private static byte[] Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("本地任务索引的当前用户保护只在 Windows 上可用；未保存。");
        try { return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException ex) { throw new IOException("无法保护本地任务索引；未保存。", ex); }
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("本地任务索引的当前用户保护只在 Windows 上可用；未读取。");
        try { return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException ex) { throw new IOException("本地任务索引未通过当前用户认证。", ex); }
    }
}
