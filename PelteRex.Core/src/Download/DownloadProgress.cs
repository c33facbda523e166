/*
 * Immutable snapshot of download progress, with a percentage derived from the byte counts.
 */
namespace PelteRex.Core.Download;

public sealed record DownloadProgress(long BytesReceived, long? TotalBytes,
    string ChineseStatus)
{
    /// <summary>
    /// Null unless TotalBytes is known and positive, so it never divides by zero; 512 of 2048 bytes
    /// gives 25.
    /// </summary>
    public double? Percent => TotalBytes is > 0
        ? (double)BytesReceived / TotalBytes.Value * 100d : null;
}
