using System.Net;

namespace PelteRex.Core.Distribution;

/// <summary>
/// 断点下载最终结果。
/// </summary>
public sealed record ResumableDownloadOutcome(
    ResumableDownloadResult Result,
    string ChineseMessage,
    string? FinalPath,
    long BytesReceived,
    bool Resumed,
    HttpStatusCode? StatusCode = null);
