/*
 * Checks a download request against a frozen catalog and returns either a bounded DownloadPlan or
 * a coded denial, without touching the network or writing files. Create runs its checks in a fixed
 * order and stops at the first one that fails, so each denial reports only the earliest defect.
 * IsOriginPresentInCatalog and SameHost are public, so the origin rule can be reused.
 * HttpDownloadTransport calls SameHost to compare redirect hosts under the same rule. All inputs
 * are values already in memory, so equal inputs give equal results.
 */
using System;
using System.IO;
using System.Linq;
using PelteRex.Core.Catalog;

namespace PelteRex.Core.Download;

/// <summary>
/// External request for constructing a download plan. Later this will come from native UI intent.
/// No method from this type performs network access or writes files. Factory only combines deterministic local data.
/// </summary>
public sealed record DownloadPlanRequest(
    string EntryId,
    string Version,
    string Architecture,
    string AssetUrl,
    string ExpectedSha256);

/// <summary>
/// Create returns Ok true only with a non-null Plan and the reason code "OK"; every denial carries
/// a null Plan.
/// </summary>
public sealed record DownloadPlanResult(
    bool Ok,
    DownloadPlan? Plan,
    string ReasonCode,
    string ChineseReason)
{
    /// <summary>
    /// Builds a denial with Ok false and no plan, so callers get only the reason code and the
    /// message.
    /// </summary>
    public static DownloadPlanResult Fail(string reasonCode, string chineseReason) =>
        new(false, null, reasonCode, chineseReason);
}

/// <summary>
/// Deterministic factory: after catalog binding and artifact freeze are known, constructs a bounded download plan.
/// This stage does not perform network access and does not write downloaded files.
/// It reads only the frozen catalog document, catalog binding record, caller request, and target directory string.
/// Failure produces no plan instance.
/// </summary>
public static class DownloadPlanFactory
{
    /// <summary>
    /// Two codes cover more than one check: DenyUntrustedOrigin is used for both a non-https URL
    /// and an unknown host, and DenyUnsafeLocalName for both a rejected leaf name and a path
    /// outside the directory.
    /// </summary>
    public const string DenyRevisionMismatch = "DENY_CATALOG_REVISION";
    public const string DenyUnverifiedCatalog = "DENY_CATALOG_UNVERIFIED";
    public const string DenyUnknownEntry = "DENY_UNKNOWN_ENTRY";
    public const string DenyNotFrozen = "DENY_ARTIFACT_NOT_FROZEN";
    public const string DenyVersionMismatch = "DENY_VERSION_OR_ARCH_MISMATCH";
    public const string DenyLatestResolution = "DENY_LATEST_RESOLUTION";
    public const string DenyUntrustedOrigin = "DENY_ORIGIN_NOT_IN_CATALOG";
    public const string DenyMissingHash = "DENY_MISSING_PINNED_HASH";
    public const string DenyUnsafeLocalName = "DENY_UNSAFE_LOCAL_NAME";

    /// <summary>
    /// Null or whitespace structural arguments throw; every other defect returns a Fail value, and
    /// a plan is built only after every check has passed.
    /// </summary>
    public static DownloadPlanResult Create(
        AgentCatalogDocument catalog,
        CatalogBinding binding,
        DownloadPlanRequest request,
        string downloadDirectory,
        TrustBasis trust)
    {
        // Structural defects in the call are ordinary exceptions, candidates deny by value.
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(request);
        // An empty or whitespace-only directory throws here instead of producing a denial.
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadDirectory);

        // Order is fixed and conservative: catalog hash before revision, revision before entry lookup,
        // artifact freeze before any URL, origin check before the pinned hash, hash before local name checks.

        if (!binding.HashVerified)
        {
            // An unverified binding is denied before anything else in the catalog document is
            // read.
            return DownloadPlanResult.Fail(
                DenyUnverifiedCatalog,
                "目录未通过冻结哈希校验：不得据此确定 Windows 发行物。");
        }

        // Accept only the frozen catalog revision, both in the binding and in the document.
        if (!string.Equals(binding.Revision, "PELTEREX-CATALOG-20261001-05", StringComparison.Ordinal)
            || !string.Equals(catalog.CatalogRevision, "PELTEREX-CATALOG-20261001-05", StringComparison.Ordinal))
        {
            // The binding and the document must both equal the same literal exactly, compared
            // ordinally; if either one differs, the message shows both values.
            return DownloadPlanResult.Fail(
                DenyRevisionMismatch,
                $"目录修订不是冻结值（计划绑定 {binding.Revision}，文档 {catalog.CatalogRevision}）：不得在运行时重新解析发行物。");
        }

        // Entry ids are compared ordinally, so case matters; if ids repeat, the first matching
        // entry is used.
        AgentCatalogEntry? entry = catalog.Entries.FirstOrDefault(
            candidate => string.Equals(candidate.Id, request.EntryId, StringComparison.Ordinal));

        if (entry is null)
        {
            return DownloadPlanResult.Fail(
                DenyUnknownEntry,
                $"目录中没有条目 {request.EntryId}。");
        }

        // An unfrozen entry may stay in the catalog but gets no plan; its status is shown in the
        // message.
        if (!entry.WindowsArtifact.IsFrozen)
        {
            return DownloadPlanResult.Fail(
                DenyNotFrozen,
                $"{entry.OriginalName} 的 Windows 发行物未冻结（status={entry.WindowsArtifact.Status}）：" +
                $"研究目录可以保留该条目，但不能进入已验证下载路径。");
        }

        // Version and architecture are compared ordinally, so a request for "X64" is denied when
        // the frozen value is "x64".
        if (!string.Equals(entry.WindowsArtifact.Version, request.Version, StringComparison.Ordinal)
            || !string.Equals(entry.WindowsArtifact.Architecture, request.Architecture, StringComparison.Ordinal))
        {
            return DownloadPlanResult.Fail(
                DenyVersionMismatch,
                $"请求的版本/架构与冻结发行物不一致（请求 {request.Version}/{request.Architecture}，冻结 " +
                $"{entry.WindowsArtifact.Version}/{entry.WindowsArtifact.Architecture}）。");
        }

        // This is a case-insensitive substring test over the whole URL, so a URL with "Latest"
        // anywhere in its host, path or query is denied.
        if (request.AssetUrl.Contains("latest", StringComparison.OrdinalIgnoreCase))
        {
            return DownloadPlanResult.Fail(
                DenyLatestResolution,
                "资产 URL 含 latest：不得在运行时重新解析成不同发行物。");
        }

        // Relative URLs and any scheme other than https are denied under the same code used for an
        // unknown host.
        if (!Uri.TryCreate(request.AssetUrl, UriKind.Absolute, out Uri? assetUri)
            || assetUri.Scheme != Uri.UriSchemeHttps)
        {
            return DownloadPlanResult.Fail(
                DenyUntrustedOrigin,
                "资产 URL 必须是 https 绝对地址。");
        }

        // Only the host is compared with the catalog sources; the port and the path are not
        // compared at this step.
        if (!IsOriginPresentInCatalog(catalog, entry, assetUri))
        {
            return DownloadPlanResult.Fail(
                DenyUntrustedOrigin,
                "资产 URL 的主机不在该条目的官方来源记录内："
                + "不能只用「有一个下载链接」作为来源信任。");
        }

        // Requires exactly 64 hex characters; a null value, a "0x" prefix or a 63-character value
        // is denied.
        if (!IsHex64(request.ExpectedSha256))
        {
            return DownloadPlanResult.Fail(
                DenyMissingHash,
                "缺少固定的 64 位十六进制 SHA-256："
                + "本机算哈希只能证明字节一致，不能替代来源信任，因此没有固定哈希不放行下载。");
        }

        // The leaf name comes from the catalog name plus the requested version and architecture,
        // never from the URL.
        string localLeaf = PathSafety.BuildSafeLeafName(
            entry.OriginalName,
            request.Version,
            request.Architecture,
            ".exe");

        (PathRejectionKind kind, string detail) = PathSafety.InspectLeafName(localLeaf);
        // The generated leaf is inspected as well, because the catalog name and the request values
        // feed into it.
        if (kind != PathRejectionKind.None)
        {
            return DownloadPlanResult.Fail(
                DenyUnsafeLocalName,
                "本地生成的文件名未通过安全检查：" + detail);
        }

        // GetFullPath resolves "." and ".." segments, so the containment check sees the real final
        // location.
        string finalPath = Path.GetFullPath(Path.Combine(downloadDirectory, localLeaf));
        if (!PathSafety.IsInsideDirectory(downloadDirectory, finalPath))
        {
            return DownloadPlanResult.Fail(
                DenyUnsafeLocalName,
                "本地文件落点不在预期下载目录内。");
        }

        var plan = new DownloadPlan(
            CatalogRevision: catalog.CatalogRevision,
            EntryId: entry.Id,
            OriginalName: entry.OriginalName,
            AssetUrl: request.AssetUrl,
            Version: request.Version,
            Architecture: request.Architecture,
            ExpectedSha256: request.ExpectedSha256,
            Trust: trust,
            LocalFileName: localLeaf,
            AssetOrigin: assetUri.GetLeftPart(UriPartial.Authority));

        return new DownloadPlanResult(
            true,
            plan,
            "OK",
            "计划已绑定冻结修订 " + catalog.CatalogRevision + "。");
    }

    /// <summary>
    /// Walks the entry's SourceIds in order and skips ids missing from catalog.Sources as well as
    /// source URLs that do not parse. It returns true on the first host match, and false when
    /// SourceIds is empty.
    /// </summary>
    public static bool IsOriginPresentInCatalog(AgentCatalogDocument catalog, AgentCatalogEntry entry, Uri assetUri)
    {
        foreach (string sourceId in entry.SourceIds)
        {
            if (!catalog.Sources.TryGetValue(sourceId, out CatalogSource? source))
            {
                continue;
            }

            if (Uri.TryCreate(source.Url, UriKind.Absolute, out Uri? trusted)
                && SameHost(trusted.Host, assetUri.Host))
            {
                return true;
            }
        }

        return false;
    }

    public static bool SameHost(string left, string right)
    {
        static string Normalize(string host) =>
            host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

        return string.Equals(
            Normalize(left),
            Normalize(right),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both upper- and lower-case hex digits are accepted.
    /// </summary>
    private static bool IsHex64(string? value) =>
        value is not null && value.Length == 64 && value.All(character => Uri.IsHexDigit(character));
}
