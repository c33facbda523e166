/*
 * Downloads one signed release file over HTTPS and resumes it across calls. DownloadAsync measures
 * any partial file and sends a plain or ranged GET under a linked total and idle timeout. It
 * streams the body into the partial file and hands a full-length file to CompleteAsync, which
 * hashes it and moves it to the final name. The partial file and its ETag sidecar are the only
 * state shared between calls, and the inspect and cancel methods read or delete those same paths.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace PelteRex.Core.Distribution;

/// <summary>
/// 断点下载结果。Failed 为默认值，未赋值的结果不会被读成成功。
/// </summary>
public enum ResumableDownloadResult
{
    /// <summary>
    /// Failed is declared first, so it is value 0 and default(ResumableDownloadResult).
    /// </summary>
    Failed,
    Success,
    ResumedSuccess,
    Incomplete,
    RetryableFailure,
    Cancelled,
}

/// <summary>
/// 断点下载任务：来源、签名目录给出的版本/长度/SHA-256、目标目录与文件名、单次总时长与空闲时长。
/// 随任务快照以 JSON 保存。
/// </summary>
public sealed record ResumableDownloadRequest(
    Uri SourceUri,
    string Version,
    long ExpectedBytes,
    string Sha256,
    string DestinationDirectory,
    string FileName,
    TimeSpan TotalTimeout,
    TimeSpan IdleTimeout)
{
    /// <summary>本次下载窗口的截止时间；早于 TotalTimeout 时以它为准。</summary>
    public DateTimeOffset? DeadlineUtc { get; init; }

    /// <summary>任务累计运行预算的剩余量。</summary>
    public TimeSpan? RemainingActiveBudget { get; init; }

    /// <summary>已继续的次数。</summary>
    public int ResumeCount { get; init; }
}

/// <summary>断点下载进度。</summary>
public sealed record ResumableDownloadProgress(long BytesReceived, long ExpectedBytes, string ChineseStage);

/// <summary>
/// Downloads into "FileName.part" beside the target and resumes it with Range and If-Range. The
/// ETag of the response that started the file is kept in "FileName.part.etag". A 206 is appended
/// only when its Content-Range starts at the partial length and ends at the signed length; a 200
/// starts the file again. A timeout, an interruption or the caller's cancel keeps the partial file
/// and reports Incomplete. A 5xx answer writes nothing and reports RetryableFailure, so the caller
/// can try the next mirror. Length and SHA-256 are checked before the file is moved into place.
/// </summary>
public sealed class ResumableDownloader(HttpClient http, IEnumerable<Uri> allowedOrigins)
{
    /// <summary>
    /// Origins are kept as absolute URI strings and checked against both the requested URI and the
    /// URI finally reached.
    /// </summary>
    private readonly string[] _origins = allowedOrigins.Select(o => o.AbsoluteUri).ToArray();

    public async Task<ResumableDownloadOutcome> DownloadAsync(
        ResumableDownloadRequest request,
        IProgress<ResumableDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!DistributionCatalogCodec.IsAllowedUrl(request.SourceUri.AbsoluteUri, _origins))
            return Outcome(ResumableDownloadResult.Failed, "下载地址不是允许的 HTTPS 来源；没有发起请求。", 0);
        // PartialPath throws ArgumentException for an unsafe file name. The call sits outside the
        // try, so that exception reaches the caller.
        var part = PartialPath(request);
        // The partial file's length is the resume offset; with no partial file the download starts
        // at byte 0.
        var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (offset > request.ExpectedBytes)
            return Outcome(ResumableDownloadResult.Failed, "未完成文件超过签名长度，不能继续；请取消清理。", offset);
        // A partial file already at full length needs no request. It goes straight to the length
        // and hash checks and is reported as resumed, with no HTTP status.
        if (offset > 0 && offset == request.ExpectedBytes) return await CompleteAsync(request, true, null, progress).ConfigureAwait(false);

        var now = DateTimeOffset.UtcNow;
        // The window is the earlier of TotalTimeout and the deadline. With a 30-minute
        // TotalTimeout and a deadline 10 minutes away, total is 10 minutes.
        var total = request.DeadlineUtc is { } deadline && deadline - now < request.TotalTimeout ? deadline - now : request.TotalTimeout;
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A deadline that has already passed gives a negative span, which is clamped to zero and
        // cancels at once. The first await then throws, and the result is the timeout form of
        // Incomplete.
        window.CancelAfter(total > TimeSpan.Zero ? total : TimeSpan.Zero);
        using var idle = new CancellationTokenSource();
        // The idle source is separate so it can be restarted before each read. The combined token
        // fires on the caller's cancel, the total window or the idle timer.
        using var token = CancellationTokenSource.CreateLinkedTokenSource(window.Token, idle.Token);
        HttpStatusCode? status = null;
        var resumed = false;
        try
        {
            idle.CancelAfter(request.IdleTimeout);
            using var message = new HttpRequestMessage(HttpMethod.Get, request.SourceUri);
            if (offset > 0)
            {
                // An open-ended range asks for everything from the offset on, for example
                // bytes=400- for a 400-byte partial file.
                message.Headers.Range = new RangeHeaderValue(offset, null);
                // With the stored ETag as If-Range, a server whose file has changed sends a full
                // 200 instead of a range, and that restarts the file.
                if (File.Exists(part + ".etag"))
                    message.Headers.IfRange = new RangeConditionHeaderValue(File.ReadAllText(part + ".etag"));
            }
            using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token.Token).ConfigureAwait(false);
            status = response.StatusCode;
            // RequestMessage carries the URI reached after redirects, so a redirect away from the
            // allowed origins is rejected before any byte is written.
            if (response.RequestMessage?.RequestUri is { } final && !DistributionCatalogCodec.IsAllowedUrl(final.AbsoluteUri, _origins))
                return Outcome(ResumableDownloadResult.Failed, "下载被转到未允许的来源，已拒绝；未写入文件。", offset, status);
            // A 5xx answer returns before any file is created or changed.
            if ((int)response.StatusCode >= 500)
                return Outcome(ResumableDownloadResult.RetryableFailure, $"下载源暂时不可用（HTTP {(int)response.StatusCode}）；未写入文件，可尝试备用来源。", offset, status);
            var range = response.Content.Headers.ContentRange;
            if (response.StatusCode == HttpStatusCode.PartialContent && offset > 0)
            {
                // For a 1000-byte release and a 400-byte partial file, only bytes 400-999/1000 is
                // accepted. Anything else fails and leaves the partial file unchanged.
                if (range is null || range.Unit != "bytes" || range.From != offset || range.To != request.ExpectedBytes - 1 || range.Length != request.ExpectedBytes)
                    return Outcome(ResumableDownloadResult.Failed, "续传响应的 Content-Range 与已下载部分不一致，已拒绝；已下载部分未改动。", offset, status);
                resumed = true;
            }
            else if (response.StatusCode != HttpStatusCode.OK)
                return Outcome(ResumableDownloadResult.Failed, $"下载源返回 HTTP {(int)response.StatusCode}；未写入文件。", offset, status);
            else if (response.Content.Headers.ContentLength is { } length && length != request.ExpectedBytes)
                return Outcome(ResumableDownloadResult.Failed, "下载长度与签名目录不一致，已拒绝；未写入文件。", offset, status);

            Directory.CreateDirectory(request.DestinationDirectory);
            // A 200 answer to a ranged request means the server ignored the range or the If-Range
            // check failed, so the old bytes are discarded.
            if (!resumed)
            {
                // A 200 starts the file again, with the validator of this response.
                offset = 0;
                File.Delete(part + ".etag");
                // Only a strong ETag is kept, since If-Range must not carry a weak one. Without
                // one, later resumes send Range alone.
                if (response.Headers.ETag is { IsWeak: false } etag) File.WriteAllText(part + ".etag", etag.Tag);
            }
            var received = offset;
            var tooLong = false;
            // Append keeps the existing bytes on a resume; Create truncates any old partial file
            // on a fresh start.
            await using (var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var input = await response.Content.ReadAsStreamAsync(token.Token).ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                progress?.Report(new(received, request.ExpectedBytes, "正在下载（尚未验证）"));
                while (true)
                {
                    // Restarting the idle timer before each read makes it measure the time since
                    // the last chunk, not since the request began.
                    idle.CancelAfter(request.IdleTimeout);
                    var read = await input.ReadAsync(buffer, token.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // Excess bytes are never written. With 1000 expected, 900 received and a
                    // 200-byte read, the loop stops at 900.
                    if (received + read > request.ExpectedBytes) { tooLong = true; break; }
                    // The bytes already read are written even if cancellation comes now.
                    await output.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None).ConfigureAwait(false);
                    received += read;
                    progress?.Report(new(received, request.ExpectedBytes, "正在下载（尚未验证）"));
                }
            }
            if (tooLong)
            {
                DeletePartial(request);
                return Outcome(ResumableDownloadResult.Failed, "下载内容超过签名长度，已删除未完成文件。", 0, status, resumed);
            }
            // A body that ends early keeps the partial file for the next call to resume from.
            if (received < request.ExpectedBytes)
                return Outcome(ResumableDownloadResult.Incomplete, $"连接提前结束；已保留 {received}/{request.ExpectedBytes} 字节，可以继续。", received, status, resumed);
            return await CompleteAsync(request, resumed, status, progress).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only the caller's own token decides the wording: a fired window or idle timer is
            // reported as a timeout. Both cases keep the partial file as Incomplete.
            return Interrupted(request, status, resumed, true, cancellationToken.IsCancellationRequested
                ? "已暂停：保留已下载部分，可以继续或取消清理。"
                : "下载超时（总时长或空闲时长）：已保留已下载部分，可以继续或取消清理。");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Network and file errors are passed as not paused, so an attempt that wrote nothing
            // becomes RetryableFailure.
            return Interrupted(request, status, resumed, false, "下载中断：已保留已下载部分，可以继续或取消清理。");
        }
    }

    /// <summary>
    /// Reads only the file system. It returns null when no partial file exists, Incomplete when the
    /// file can still be resumed, and Failed when it is longer than the signed length.
    /// </summary>
    public ResumableDownloadOutcome? InspectPartialState(ResumableDownloadRequest request)
    {
        var part = PartialPath(request);
        if (!File.Exists(part)) return null;
        var length = new FileInfo(part).Length;
        return length <= request.ExpectedBytes
            ? Outcome(ResumableDownloadResult.Incomplete, $"有未完成的下载（{length}/{request.ExpectedBytes} 字节，尚未验证），可以继续或取消清理。", length)
            : Outcome(ResumableDownloadResult.Failed, "未完成文件超过签名长度，不能继续；请取消清理。", length);
    }

    /// <summary>
    /// Re-hashes a file already at the final path. It returns null when no file is there.
    /// </summary>
    public async Task<ResumableDownloadOutcome?> InspectCompletedAsync(ResumableDownloadRequest request, CancellationToken cancellationToken = default)
    {
        var final = FinalPath(request);
        if (!File.Exists(final)) return null;
        var length = new FileInfo(final).Length;
        return length == request.ExpectedBytes && await HashAsync(final, cancellationToken).ConfigureAwait(false) == request.Sha256
            ? new(ResumableDownloadResult.Success, "已重新核对完整文件长度与 SHA-256；尚未验证安装。", final, length, false)
            : Outcome(ResumableDownloadResult.Failed, "目标位置的同名文件与签名目录的长度或 SHA-256 不一致，未采用。", length);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. An unsafe file name still throws
    /// ArgumentException, which the exception filter does not catch.
    /// </summary>
    public Task<ResumableDownloadOutcome> CancelAndDeletePartialAsync(ResumableDownloadRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            DeletePartial(request);
            return Task.FromResult(Outcome(ResumableDownloadResult.Cancelled, "已取消并删除未完成的下载文件；已完成的文件不受影响。", 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Outcome(ResumableDownloadResult.Failed, "未能删除未完成的下载文件；任务保留，可以再次取消清理。", 0));
        }
    }

    private async Task<ResumableDownloadOutcome> CompleteAsync(ResumableDownloadRequest request, bool resumed, HttpStatusCode? status, IProgress<ResumableDownloadProgress>? progress)
    {
        var part = PartialPath(request);
        progress?.Report(new(request.ExpectedBytes, request.ExpectedBytes, "正在核对长度与 SHA-256"));
        // The hash ignores cancellation, so a pause cannot interrupt verification once the last
        // byte is in.
        if (new FileInfo(part).Length != request.ExpectedBytes || await HashAsync(part, CancellationToken.None).ConfigureAwait(false) != request.Sha256)
        {
            // A file with the wrong bytes can never be completed by resuming, so it is removed.
            DeletePartial(request);
            return Outcome(ResumableDownloadResult.Failed, "下载文件的长度或 SHA-256 与签名目录不一致，已删除，未放入目标位置。", 0, status, resumed);
        }
        var final = FinalPath(request);
        // Overwrite is on, so a file already at the final path is replaced.
        File.Move(part, final, true);
        File.Delete(part + ".etag");
        return new(resumed ? ResumableDownloadResult.ResumedSuccess : ResumableDownloadResult.Success,
            (resumed ? "续传完成" : "下载完成") + "：长度与 SHA-256 已核对；尚未安装。", final, request.ExpectedBytes, resumed, status);
    }

    /// <summary>
    /// Keeps whatever partial file exists. An empty one left by this attempt is removed, so a
    /// network failure before the first byte leaves nothing and stays retryable on another source;
    /// a timeout or the caller's cancel always reports a resumable result.
    /// </summary>
    private static ResumableDownloadOutcome Interrupted(ResumableDownloadRequest request, HttpStatusCode? status, bool resumed, bool paused, string message)
    {
        var part = PartialPath(request);
        var length = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (length == 0) DeletePartial(request);
        // After a timeout with 0 bytes written the result is Incomplete. After a network error
        // with 0 bytes it is RetryableFailure. With 500 bytes kept, either one gives Incomplete.
        return length > 0 || paused
            ? Outcome(ResumableDownloadResult.Incomplete, message, length, status, resumed)
            : Outcome(ResumableDownloadResult.RetryableFailure, "网络连接失败，未写入文件；可尝试备用来源。", 0, status);
    }

    private static void DeletePartial(ResumableDownloadRequest request)
    {
        var part = PartialPath(request);
        if (File.Exists(part)) File.Delete(part);
        if (File.Exists(part + ".etag")) File.Delete(part + ".etag");
    }

    /// <summary>The file name must be a safe leaf, so the partial file always sits beside the target.</summary>
    private static string PartialPath(ResumableDownloadRequest request) => FinalPath(request) + ".part";

    /// <summary>
    /// Throws ArgumentException when SafeFileName rejects the name; the partial and final paths
    /// share this check.
    /// </summary>
    private static string FinalPath(ResumableDownloadRequest request) =>
        DistributionCatalogCodec.SafeFileName(request.FileName)
            ? Path.Combine(request.DestinationDirectory, request.FileName)
            : throw new ArgumentException("下载文件名不是安全的叶文件名。");

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hex is lowercased and compared ordinally, so a request's Sha256 must be lowercase
        // hex to match.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
    }

    private static ResumableDownloadOutcome Outcome(ResumableDownloadResult result, string message, long bytes, HttpStatusCode? status = null, bool resumed = false) =>
        new(result, message, null, bytes, resumed, status);
}
