/*
 * Simulates a download without any network access. Switches choose the outcome and whether bytes
 * land in the temporary file, and CallCount counts each call.
 */
using PelteRex.Core.Download;

namespace PelteRex.Fixtures;

/// <summary>离线临时运送方：不连接互联网；第二个返回值是最终应用的来源地址。</summary>
public sealed class MockDownloadTransport : IDownloadTransport
{
    public byte[] Content { get; set; } = System.Text.Encoding.UTF8.GetBytes("fixture-installer-payload");
    public bool ReportSourceChanged { get; set; }
    public bool ReportFailure { get; set; }
    public bool CancelAfterWrite { get; set; }
    public Uri? FinalUri { get; set; }
    /// <summary>测试磁盘不足等失败路径：声明传输完成但不写入任何字节。</summary>
    public bool SkipWrite { get; set; }
    public int CallCount { get; private set; }

    public Task<TransferResult> TransferAsync(
        DownloadPlan plan, string temporaryPath, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        CallCount++;
        // Cancellation is checked first, so it wins over every other switch. Unless SkipWrite is
        // set, the payload is still written, and progress reports 0 of the payload length.
        if (cancellationToken.IsCancellationRequested || CancelAfterWrite)
        {
            if (!SkipWrite) File.WriteAllBytes(temporaryPath, Content);
            progress?.Report(new DownloadProgress(0, Content.Length, "已取消。"));
            return Task.FromResult(new TransferResult(TransferOutcome.Cancelled, FinalUri, "夹具：用户取消。", new[] { "临时文件已清理" }));
        }
        // The source-changed result writes no file. When FinalUri is unset, it reports a fixed
        // other host, so tests always see a different final address.
        if (ReportSourceChanged)
            return Task.FromResult(new TransferResult(TransferOutcome.SourceChanged,
                FinalUri ?? new Uri("https://other-source.invalid/downloads/file.exe"),
                "夹具：来源在传输过程中变化。", new[] { "未写入完成品" }));
        if (ReportFailure)
        {
            // This write ignores SkipWrite, so a failed transfer always leaves the payload in the
            // temporary file.
            File.WriteAllBytes(temporaryPath, Content);
            return Task.FromResult(new TransferResult(TransferOutcome.Failed, FinalUri, "夹具：传输中断。", Array.Empty<string>()));
        }
        // With SkipWrite set, the result is still Completed, but no file is created and no
        // progress is reported.
        if (!SkipWrite)
        {
            File.WriteAllBytes(temporaryPath, Content);
            progress?.Report(new DownloadProgress(Content.Length, Content.Length, "传输完成。"));
        }
        return Task.FromResult(new TransferResult(TransferOutcome.Completed, FinalUri, "夹具：传输完成。", Array.Empty<string>()));
    }
}
