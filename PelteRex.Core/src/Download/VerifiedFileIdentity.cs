namespace PelteRex.Core.Download;

/// <summary>Ties a verified hash to the exact filesystem object.</summary>
public sealed record VerifiedFileIdentity(string Path, string Sha256, string VolumeIdentity,
    string FileIdentity, long Length, TrustBasis Trust);
