namespace PelteRex.Core.Download;

/// <summary>
/// 一次协调下载的结果种类。只有 <see cref="Completed"/> 算成功；默认值不是成功。
/// </summary>
public enum DownloadOutcomeKind
{
    NotImplementedBlocked,
    BlockedBySafetyCheck,
    Failed,
    Cancelled,
    SourceChanged,
    Completed,
}

/// <summary>传输边界报告的结果；哈希与来源信任不在这里判定。</summary>
public enum TransferOutcome
{
    Failed,
    Cancelled,
    SourceChanged,
    Completed,
}

/// <summary>
/// 来源信任校验的判定种类。只有 <see cref="Verified"/> 通过，且它不是默认值。
/// </summary>
public enum IntegrityVerdictKind
{
    NotChecked,
    NotImplementedBlocked,
    EvidenceMissing,
    HashMismatch,
    SignatureUntrusted,
    ManifestEntryMissing,
    IdentityChanged,
    Verified,
}

/// <summary>下载发行物的信任依据种类；默认值是未建立。</summary>
public enum TrustBasisKind
{
    Unverified = 0,
    OfficialSignedInstaller,
    OfficialReleaseManifest,
    VendorPublishedHashList,
}

/// <summary>安装器启动结果种类。</summary>
public enum LaunchOutcomeKind
{
    NotImplementedBlocked,
    Unauthorized,
}

/// <summary>路径/文件名安全检查的拒绝种类；<see cref="None"/> 表示通过。</summary>
public enum PathRejectionKind
{
    None,
    Empty,
    InvalidCharacter,
    Traversal,
    ReservedName,
    TrailingDotOrSpace,
    TooLong,
    UnsafeLocation,
    CrossScope,
}
