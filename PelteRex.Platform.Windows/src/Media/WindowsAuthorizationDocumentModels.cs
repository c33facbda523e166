namespace PelteRex.Platform.Windows.Media;

/// <summary>进入签名校验前的授权文档。</summary>
public sealed record WindowsAuthorizationDocument(
    int Version,
    string ProductId,
    string DeviceSerialSha256,
    string ApplicationRelativePath,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresUtc,
    string SignatureBase64);

/// <summary>授权文档读取结果。</summary>
public sealed record WindowsAuthorizationDocumentReadResult(
    WindowsAuthorizationDocumentStatus Status,
    WindowsAuthorizationDocument? Document,
    string ReasonCode);
