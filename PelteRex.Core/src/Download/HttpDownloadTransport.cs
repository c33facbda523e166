/*
 * Streams a planned asset over HTTPS into a temporary file, reports progress, and returns a
 * TransferResult with an outcome of Completed, Failed, SourceChanged or Cancelled. TransferAsync
 * checks the planned URL and sends a GET request that completes once headers are read. It then
 * compares the final address with the plan using DownloadPlanFactory.SameHost and the port, and
 * hands the body to CopyToTemporaryAsync. That copy restarts the shared inactivity timer after
 * each chunk and reports file creation through a callback. Every failure path deletes the partial
 * file only when that callback has fired. Hashes are not checked here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelteRex.Core.Download;

/// <summary>
/// Reference implementation over <see cref="HttpClient"/>. Automatic redirects are followed, but the final address
/// must stay on https and on the planned host and port, otherwise the transfer ends as a changed source.
/// </summary>
public sealed class HttpDownloadTransport : IDownloadTransport, IDisposable
{
    /// <summary>
    /// Used when the constructor receives no timeout: 60 seconds without a new chunk.
    /// </summary>
    public const int DefaultInactivityTimeoutSeconds = 60;
    /// <summary>
    /// One size serves both the FileStream buffer and the read buffer.
    /// </summary>
    public const int BufferSize = 81_920;

    /// <summary>
    /// Upper bound for the timer: a <see cref="CancellationTokenSource"/> accepts at most uint.MaxValue - 1
    /// milliseconds (about 49.7 days).
    /// </summary>
    public const double MaxTimeoutMilliseconds = uint.MaxValue - 1.0;

    /// <summary>
    /// Created here and released in Dispose; a supplied handler is released with it only when
    /// disposeHandler is true.
    /// </summary>
    private readonly HttpClient _client;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Set once by Dispose; after that, TransferAsync throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Zero or negative timeouts throw. Too large a value also throws: TimeSpan.FromDays(50) is
    /// 4,320,000,000 ms, which is above 4,294,967,294.
    /// </summary>
    public HttpDownloadTransport(
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null,
        bool disposeHandler = false)
    {
        _client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler);

        // The client's own timeout is disabled so that user cancellation and the inactivity timeout
        // stay distinguishable.
        _client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

        // A null timeout falls back to DefaultInactivityTimeoutSeconds.
        _timeout = timeout ?? TimeSpan.FromSeconds(DefaultInactivityTimeoutSeconds);

        if (_timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "传输超时必须为正数。");
        }

        // Rejecting the value here keeps the later CancellationTokenSource and CancelAfter calls
        // from failing in the middle of a transfer.
        if (_timeout.TotalMilliseconds > MaxTimeoutMilliseconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout),
                $"传输超时不能超过 {MaxTimeoutMilliseconds / 86_400_000.0:0.#} 天（计时器上限）。");
        }
    }

    /// <summary>Effective per-chunk inactivity timeout (for tests and logging).</summary>
    public TimeSpan EffectiveTimeout => _timeout;

    /// <summary>
    /// Returns Completed only when the final address passed the https, host and port checks, the
    /// status was a success, and the byte count matched any declared length.
    /// </summary>
    public async Task<TransferResult> TransferAsync(
        DownloadPlan plan,
        string temporaryPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryPath);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var notes = new List<string>();

        // A relative or non-https plan URL fails before any request is sent, so no file exists to
        // clean up.
        if (!Uri.TryCreate(plan.AssetUrl, UriKind.Absolute, out Uri? planned)
            || planned.Scheme != Uri.UriSchemeHttps)
        {
            return new TransferResult(
                TransferOutcome.Failed,
                null,
                "计划资产 URL 不是 https 绝对地址：拒绝发起传输。",
                new[] { "未发起网络请求" });
        }

        // The timer starts counting here, so connecting and waiting for headers also count against
        // the first window. The linked token fires when either the caller's token or the timer
        // fires.
        using var timeoutSource = new CancellationTokenSource(_timeout);
        using CancellationTokenSource linkedSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        CancellationToken token = linkedSource.Token;
        // Set only by the callback inside CopyToTemporaryAsync once the temporary file has been
        // opened.
        bool created = false;
        HttpResponseMessage? response = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, planned);
            request.Headers.UserAgent.ParseAdd("PelteRex/0.5 (offline-transport)");

            // The timeout measures inactivity: it is restarted after every written chunk.
            response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);

            // The response's request URI is taken as the final address after redirects; if it is
            // missing, the planned URI is used.
            Uri finalUri = response.RequestMessage?.RequestUri ?? planned;

            // Both checks run before the body is read, so a rejected address never creates a file.
            if (finalUri.Scheme != Uri.UriSchemeHttps)
            {
                // Interrupt before reading body: non-https redirect cannot downgrade to http.
                return new TransferResult(
                    TransferOutcome.SourceChanged,
                    finalUri,
                    $"最终下载地址使用了 {finalUri.Scheme} 而不是 https：已放弃本次下载。",
                    notes);
            }

            if (!DownloadPlanFactory.SameHost(planned.Host, finalUri.Host)
                || planned.Port != finalUri.Port)
            {
                return new TransferResult(
                    TransferOutcome.SourceChanged,
                    finalUri,
                    $"最终下载地址与计划不同源（{finalUri.Authority} ≠ {planned.Authority}）：已放弃本次下载。",
                    notes);
            }

            // A non-success status returns before any file is opened.
            if (!response.IsSuccessStatusCode)
            {
                return new TransferResult(
                    TransferOutcome.Failed,
                    finalUri,
                    $"下载失败：服务器返回 {(int)response.StatusCode} {response.ReasonPhrase}（未写入完成品）。",
                    new[] { $"HTTP {(int)response.StatusCode}" });
            }

            // A null value means the server declared no length, which turns off both length
            // checks.
            long? declaredLength = response.Content.Headers.ContentLength;
            notes.Add(declaredLength is null ? "服务器未声明长度" : $"声明长度 {declaredLength.Value} 字节");

            progress?.Report(new DownloadProgress(0, declaredLength, "已连接：开始接收字节。"));

            CopyOutcome copy = await CopyToTemporaryAsync(
                response,
                temporaryPath,
                declaredLength,
                progress,
                timeoutSource,
                () => created = true,
                token).ConfigureAwait(false);

            // The file was created, so it is removed before the failure is returned.
            if (copy.OverDelivered)
            {
                TryDeletePartial(temporaryPath, created);

                return new TransferResult(
                    TransferOutcome.Failed,
                    finalUri,
                    $"下载中断：服务器发送的字节超过自己声明的 {declaredLength!.Value} 字节，已删除半成品。",
                    notes);
            }

            long received = copy.Received;

            // A short body also fails: declared 1000 and received 600 deletes the file.
            if (declaredLength is { } declared && received != declared)
            {
                TryDeletePartial(temporaryPath, created);

                return new TransferResult(
                    TransferOutcome.Failed,
                    finalUri,
                    $"下载中断：接收 {received} 字节与服务器声明的 {declared} 字节不一致，已删除半成品。",
                    notes);
            }

            notes.Add($"实际接收 {received} 字节");
            progress?.Report(new DownloadProgress(received, declaredLength, "传输完成：字节已写入临时文件。"));

            // Completed means only that the bytes are on disk; hash and source trust are still
            // unchecked.
            return new TransferResult(
                TransferOutcome.Completed,
                finalUri,
                $"传输完成：已把 {received} 字节写入临时文件（尚未校验哈希与来源信任）。",
                notes);
        }
        catch (OperationCanceledException)
        {
            TryDeletePartial(temporaryPath, created);
            Uri? finalUri = response?.RequestMessage?.RequestUri;

            // The caller's token is checked first, so a user cancellation wins when both sources
            // have fired.
            if (cancellationToken.IsCancellationRequested)
            {
                return new TransferResult(
                    TransferOutcome.Cancelled,
                    finalUri,
                    "下载已取消：已删除半成品。",
                    notes);
            }

            // Only the inactivity timer fired, so the message states the configured window.
            if (timeoutSource.IsCancellationRequested)
            {
                return new TransferResult(
                    TransferOutcome.Failed,
                    finalUri,
                    $"下载超时（连续 {DescribeTimeout()} 没有收到新数据）：已删除半成品，请检查网络后重试。",
                    notes);
            }

            // Neither source reports cancellation, for example when an inner operation cancelled
            // on its own.
            return new TransferResult(
                TransferOutcome.Failed,
                finalUri,
                "下载中断（未能确定是用户取消还是超时）：已删除半成品，请重试。",
                notes);
        }
        catch (HttpRequestException exception)
        {
            // Network-level failures keep the exception's type and message in the reason.
            TryDeletePartial(temporaryPath, created);

            return new TransferResult(
                TransferOutcome.Failed,
                response?.RequestMessage?.RequestUri,
                $"下载失败（{exception.GetType().Name}）：{exception.Message} 已删除半成品。",
                notes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Failures opening or writing the temporary file; cleanup still depends on created.
            TryDeletePartial(temporaryPath, created);

            return new TransferResult(
                TransferOutcome.Failed,
                response?.RequestMessage?.RequestUri,
                "写入临时文件失败（" + exception.GetType().Name + "）：已删除半成品。",
                notes);
        }
        catch (Exception exception)
        {
            // Any other exception still removes the partial file and becomes a Failed result
            // instead of propagating.
            TryDeletePartial(temporaryPath, created);

            return new TransferResult(
                TransferOutcome.Failed,
                response?.RequestMessage?.RequestUri,
                "下载失败（" + exception.GetType().Name + "）：已删除半成品。",
                notes);
        }
        finally
        {
            // Runs on every path, including early returns, so the response is always released.
            response?.Dispose();
        }
    }

    /// <summary>
    /// Copies the body chunk by chunk and returns the number of bytes written and whether the
    /// server sent more than it declared; it calls onFileCreated only after the FileStream opens.
    /// </summary>
    private async Task<CopyOutcome> CopyToTemporaryAsync(
        HttpResponseMessage response,
        string temporaryPath,
        long? declaredLength,
        IProgress<DownloadProgress>? progress,
        CancellationTokenSource timeoutSource,
        Action onFileCreated,
        CancellationToken cancellationToken)
    {
        long received = 0;
        bool overDelivered = false;

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);

        // FileMode.Create truncates an existing file at this path; FileShare.None blocks other
        // openers while it is written.
        await using var destination = new FileStream(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        // Only from here on does a partial file of this transfer exist; if opening the file fails,
        // the outer cleanup must not delete a file this transfer did not create.
        onFileCreated();

        byte[] buffer = new byte[BufferSize];

        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);

            // A read of zero marks the end of the body.
            if (read <= 0)
            {
                break; // EOF
            }

            // The server sent more bytes than its own Content-Length: stop before writing them to disk.
            if (declaredLength is { } declared && received + read > declared)
            {
                // With 100 declared and 90 received, a read of 20 gives 110, so those 20 bytes are
                // never written.
                overDelivered = true;
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);

            received += read;

            // Restarting the timer after each write makes the timeout measure the gap between
            // chunks, not the total duration.
            timeoutSource.CancelAfter(_timeout);

            // A percentage appears only when the declared length is above zero: 40960 of 81920
            // shows 50%. A declared length of 0 or none gives the plain count.
            string message = declaredLength is > 0
                ? $"已接收 {received} / {declaredLength.Value} 字节（{(double)received / declaredLength.Value * 100.0:0.#}%）。"
                : $"已接收 {received} 字节。";

            progress?.Report(new DownloadProgress(received, declaredLength, message));
        }

        // Flushing pushes the remaining buffered bytes to the file before the result is returned.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);

        return new CopyOutcome(received, overDelivered);
    }

    private sealed record CopyOutcome(long Received, bool OverDelivered);

    /// <summary>
    /// Describes the inactivity timeout for messages; below one second it is given in milliseconds.
    /// </summary>
    private string DescribeTimeout() =>
        _timeout.TotalSeconds >= 1.0
            ? $"{_timeout.TotalSeconds:0.#} 秒"
            : $"{_timeout.TotalMilliseconds:0} 毫秒";

    /// <summary>
    /// Does nothing when this transfer never created the file. IO and access errors during deletion
    /// are swallowed, so the original failure reason stays intact.
    /// </summary>
    private static void TryDeletePartial(string temporaryPath, bool created)
    {
        if (!created)
        {
            return;
        }

        try
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed cleanup must not replace the original reason for the failure.
        }
    }

    /// <summary>
    /// Safe to call more than once; only the first call disposes the client.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _client.Dispose();
    }
}
