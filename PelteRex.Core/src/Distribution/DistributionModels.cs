using System;

namespace PelteRex.Core.Distribution;

/// <summary>
/// Release catalog carried as the payload of a signed envelope.
/// </summary>
public sealed record DistributionCatalog(
    int SchemaVersion,
    string Channel,
    long Sequence,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DesktopRelease[] Releases);

/// <summary>
/// Signed envelope that carries a catalog payload, a key identifier, and a signature.
/// </summary>
public sealed record DistributionEnvelope(
    string Domain,
    string KeyId,
    string PayloadBase64,
    string SignatureBase64);

/// <summary>
/// Trust anchor: a key identifier, its public key, and the origins it may be used for.
/// </summary>
public sealed record DistributionTrustAnchor(
    string KeyId,
    string PublicKeySpkiBase64,
    string[] AllowedOrigins);

/// <summary>
/// Checkpoint of the last accepted catalog sequence and payload hash.
/// </summary>
public sealed record CatalogCheckpoint(
    long Sequence,
    string PayloadSha256);

/// <summary>
/// Result of verifying a signed catalog envelope.
/// </summary>
public sealed record CatalogVerification(
    bool Accepted,
    string Code,
    string ChineseMessage,
    DistributionCatalog? Catalog = null,
    string? PayloadSha256 = null)
{
    /// <summary>
    /// Declared outside the positional parameters, so it stays null unless set through an object
    /// initializer or a with expression. It still takes part in the record's value equality and its
    /// generated ToString output.
    /// </summary>
    public string? SignedEnvelope { get; init; }
}
