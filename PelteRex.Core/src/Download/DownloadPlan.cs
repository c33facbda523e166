/*
 * Immutable record that gathers what one download needs: the asset URL, the expected SHA-256, the
 * trust basis and the local file name.
 */
namespace PelteRex.Core.Download;

public sealed record DownloadPlan(string CatalogRevision, string EntryId, string OriginalName,
    string AssetUrl, string Version, string Architecture, string ExpectedSha256,
    TrustBasis Trust, string LocalFileName, string AssetOrigin);
