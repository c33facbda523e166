/*
 * Runs one download attempt from a frozen plan and decides whether the file may be kept. RunAsync
 * first rejects unsafe local file names and targets outside the download directory. It then clears
 * a stale .part file, has the transport write into it, and maps transport exceptions and outcomes
 * to typed results. Only when the final URI shares the planned host, the locally computed SHA-256
 * matches the plan and the integrity verifier passes is the .part file moved onto the target and
 * its identity captured. Failures after the transfer delete the temporary file where it exists, on
 * a best-effort basis.
 */
using System.Security.Cryptography;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Download;

/// <summary>
/// 一次传输成功返回后的来源身份。HttpClient 跟重定向时
/// ResponseMessage.RequestMessage.RequestUri 是最终的；
/// 传输能返回"我其实不是认为自己到达的那个来源"，
/// 否则调用方无法再做一次比对。
/// </summary>
/// <param name="Outcome">种类化结果。</param>
/// <param name="FinalUri">HTTP 响应的最终 URI（重定向之后的实际目的地）；
/// 本地/夹具来源下可为 null。</param>
/// <param name="ChineseMessage">面向中文界面的结果消息。</param>
/// <param name="Notes">调用方和诊断日志用的技术笔记。</param>
public sealed record TransferResult(
    TransferOutcome Outcome,
    Uri? FinalUri,
    string ChineseMessage,
    IReadOnlyList<string> Notes);

/// <summary>
/// 一次安全下载尝试的结果。不是文件路径那么简单——一次成功下载是
/// 三个断言的组合：字节是我们按发行清单期待的、落盘路径是我们的预期
/// 而不是工具被指到别处、以及随下载一起绑定的可信 SHA-256。
/// </summary>
/// <param name="Kind">结果种类。</param>
/// <param name="ChineseMessage">面向中文界面的结果消息。</param>
/// <param name="FinalPath">落盘后的文件路径（仅 <see cref="DownloadOutcomeKind.Completed"/>）。</param>
/// <param name="ActualSha256">本机计算的实际哈希。</param>
/// <param name="FinalUri">传输之后观测到的来源 URI。</param>
/// <param name="Identity">下载后绑定的可信身份（仅成功时）。</param>
/// <param name="Notes">调用方和诊断日志用的技术笔记。</param>
public sealed record DownloadRunResult(
    DownloadOutcomeKind Kind,
    string ChineseMessage,
    string? FinalPath,
    string? ActualSha256,
    Uri? FinalUri,
    VerifiedFileIdentity? Identity,
    IReadOnlyList<string> Notes)
{
    /// <summary>结果种类是否为成功完成。</summary>
    public bool IsCompleted => Kind == DownloadOutcomeKind.Completed;
}

/// <summary>
/// 完整性优先的下载协调器：
/// <list type="bullet">
/// <item><description>
/// 计划中的本地文件名先经安全检查，落盘路径绝不逃逸下载目录。
/// </description></item>
/// <item><description>
/// 重定向或镜像切换后最终目的地的 URI 保持可观测（来源可能在我们协商之后
/// 悄悄换了）。
/// </description></item>
/// <item><description>
/// 成功只意味着哈希一致且来源信任验证通过——任何一项失败，
/// 临时文件就被清理，下载判定为失败（宁拒勿假信任）。
/// </description></item>
/// </list>
/// 只写入临时文件再移动到目标路径；中断或取消都不生成完成品；这里永不启动安装器
/// （打开始终是用户明确点击后才发生）。
/// </summary>
public sealed class DownloadCoordinator
{
    /// <summary>临时文件后缀。</summary>
    public const string TemporarySuffix = ".part";

    /// <summary>
    /// All four boundaries are checked non-null in the constructor, so RunAsync calls them without
    /// further null checks.
    /// </summary>
    private readonly IFileOperations _files;
    private readonly IDownloadTransport _transport;
    private readonly IFileIntegrityVerifier _integrity;
    private readonly IFileIdentityProvider _identities;
    private readonly ChineseLog _log;

    /// <summary>
    /// 构造协调器。除日志外所有依赖必填。
    /// </summary>
    /// <param name="files">文件操作边界。</param>
    /// <param name="transport">传输边界。</param>
    /// <param name="integrity">来源信任校验边界。</param>
    /// <param name="identities">文件身份绑定边界。</param>
    /// <param name="log">诊断日志；传 null 时使用空对象实现。</param>
    public DownloadCoordinator(
        IFileOperations files,
        IDownloadTransport transport,
        IFileIntegrityVerifier integrity,
        IFileIdentityProvider identities,
        ChineseLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(integrity);
        ArgumentNullException.ThrowIfNull(identities);

        _files = files;
        _transport = transport;
        _integrity = integrity;
        _identities = identities;
        // A null log is replaced by a null-object logger, so _log is never null in RunAsync or
        // Cleanup.
        _log = log ?? ChineseLog.CreateNull();
    }

    /// <summary>
    /// 依冻结下载计划，把经校验的文件落盘到 <paramref name="downloadDirectory"/>。
    /// </summary>
    /// <param name="plan">由冻结目录条目确定性派生的下载计划。</param>
    /// <param name="downloadDirectory">专用的应用拥有下载目录（调用方独立验证其为专用目录，而非系统目录）。</param>
    /// <param name="progress">进度上报；可为 null。</param>
    /// <param name="cancellationToken">取消令牌；取消结果为种类化错误，绝不被吞。</param>
    /// <returns>落盘的经绑定文件或种类化失败/阻止。</returns>
    public async Task<DownloadRunResult> RunAsync(
        DownloadPlan plan,
        string downloadDirectory,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Both arguments are checked before any file system work; a null plan or blank directory
        // throws rather than producing a typed result.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadDirectory);

        // 把计划里的名字当数据，绝不可信任；这里只用于预计算落盘路径。
        var (leafKind, leafReason) = PathSafety.InspectLeafName(plan.LocalFileName);
        // A rejected leaf name returns BlockedBySafetyCheck with every optional field null, before
        // the directory is even created.
        if (leafKind != PathRejectionKind.None)
        {
            return new DownloadRunResult(
                DownloadOutcomeKind.BlockedBySafetyCheck,
                $"本地文件名未通过安全检查：{leafReason}", null, null, null, null,
                new[] { "未发起任何传输。" });
        }

        // Path.Combine returns the second part alone when it is rooted, and GetFullPath resolves
        // ".." segments, so a name like "..\x.exe" or an absolute path would resolve outside the
        // directory; the containment check below blocks either case.
        var target = Path.GetFullPath(Path.Combine(downloadDirectory, plan.LocalFileName));
        if (!PathSafety.IsInsideDirectory(downloadDirectory, target))
        {
            // 纵深防御：即便文件名检查不完美，落盘路径也绝不逃逸下载目录。
            return new DownloadRunResult(
                DownloadOutcomeKind.BlockedBySafetyCheck,
                "实际落盘路径不在预期下载目录内：已阻止下载。", null, null, null, null,
                new[] { "未发起任何传输。" });
        }

        // The directory is created only once the target is known to lie inside it.
        _files.EnsureDirectory(downloadDirectory);

        // 先清掉上次残留的临时文件；进度从 0 开始，总字节数未知，绝不发假进度。
        var temporary = target + TemporarySuffix;
        // For target dl\agent.msi the temporary file is dl\agent.msi.part; a leftover from an
        // earlier run is deleted so its bytes can never be taken for this transfer's output.
        if (_files.FileExists(temporary))
        {
            _files.DeleteFile(temporary);
        }

        // The total is null because the size is unknown before the transfer starts.
        progress?.Report(new DownloadProgress(0, null, "开始下载（本阶段只有夹具来源）。"));

        // Declared outside the try so the transfer result stays in scope for the checks that
        // follow it.
        TransferResult transfer;
        byte[] bytes;
        IntegrityVerdict verdict;
        VerifiedFileIdentity identity;

        try
        {
            transfer = await _transport.TransferAsync(plan, temporary, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown as an exception and a Cancelled transfer outcome below both end
            // as DownloadOutcomeKind.Cancelled after removing the temporary file.
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Cancelled, "下载已取消，未留下完成品。", null, null, null, null,
                Array.Empty<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access errors get a message suggesting a retry, and any other exception type
            // falls to the next catch with a generic message; in both cases the exception becomes
            // a Failed result instead of being rethrown.
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Failed, $"下载失败（{ex.GetType().Name}）：请检查网络后重试，未留下完成品。", null, null, null, null,
                Array.Empty<string>());
        }
        catch (Exception ex)
        {
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Failed, $"下载失败（{ex.GetType().Name}）：未留下完成品。", null, null, null, null,
                Array.Empty<string>());
        }

        // Cancelled, SourceChanged and Failed outcomes are checked in turn; each discards the
        // temporary file and passes on the transport's final URI and notes, while any other
        // outcome continues to the origin check.
        if (transfer.Outcome == TransferOutcome.Cancelled)
        {
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Cancelled, "下载已取消，未留下完成品。", null, null, transfer.FinalUri, null, transfer.Notes);
        }

        if (transfer.Outcome == TransferOutcome.SourceChanged)
        {
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.SourceChanged,
                $"下载来源在传输过程中变化：{transfer.ChineseMessage} 已放弃本次下载，未落完成品。",
                null, null, transfer.FinalUri, null, transfer.Notes);
        }

        if (transfer.Outcome == TransferOutcome.Failed)
        {
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Failed, transfer.ChineseMessage, null, null, transfer.FinalUri, null, transfer.Notes);
        }

        // HttpClient 会跟重定向。如果跟出来的最终目的地和当前计划
        // 不同源（比如镜像重定向到了别处），就按"来源已变化"处理、整个
        // 丢弃下载，不把 Completed 透出来。
        if (transfer.FinalUri is not null && !SameOrigin(transfer.FinalUri, plan.AssetUrl))
        {
            // A null FinalUri skips the origin check. Otherwise SameOrigin compares hosts only,
            // and if the planned URL does not parse as an absolute URI the check fails, so the
            // download counts as SourceChanged.
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.SourceChanged,
                $"最终下载目的地与计划不同源（{transfer.FinalUri.Host}）：已放弃本次下载，未落完成品。",
                null, null, transfer.FinalUri, null, transfer.Notes);
        }

        // 临时文件哈希必须由本机从实际写入的字节里算出来（远端报的哈希不被信任）。
        if (!_files.FileExists(temporary))
        {
            // No Cleanup is needed because no temporary file exists; the result is Failed even
            // though the transport reported success.
            return new DownloadRunResult(
                DownloadOutcomeKind.Failed, "传输报告完成但没有临时文件：按失败处理。",
                null, null, transfer.FinalUri, null, transfer.Notes);
        }

        // The whole file is read into memory for hashing.
        bytes = _files.ReadAllBytes(temporary);
        var actual = ComputeSha256(bytes);
        // ComputeSha256 yields lowercase hex and the comparison ignores case, so an expected hash
        // written in uppercase still matches. On a mismatch the computed hash is returned for
        // diagnostics, but no path or identity.
        if (!string.Equals(actual, plan.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Failed,
                "文件完整性校验失败：下载内容哈希与冻结发行物不一致，已删除临时文件。",
                null, actual, transfer.FinalUri, null, transfer.Notes);
        }

        // Runs only after the local hash matched, so the verifier is never asked about bytes
        // already known to be wrong. A verdict that does not pass fails the download even with a
        // matching hash.
        verdict = await _integrity.VerifyAsync(temporary, plan, cancellationToken).ConfigureAwait(false);
        if (!verdict.Passed)
        {
            // 哈希一致 ≠ 来自官方。多层信任：本地哈希 + 来源信任校验都要过。
            Cleanup(temporary);
            return new DownloadRunResult(
                DownloadOutcomeKind.Failed,
                $"来源信任校验未通过（{verdict.Kind}）：{verdict.ChineseMessage} 本机哈希一致只能证明字节一致，不能证明来自官方。",
                null, actual, transfer.FinalUri, null, transfer.Notes);
        }

        // The move happens only after both checks, and overwrite replaces any existing file at the
        // target; before this point the target path itself is never written.
        _files.MoveFile(temporary, target, overwrite: true);
        // Identity is captured from the final target path, not the temporary one, together with
        // the locally computed hash and the plan's trust level.
        identity = _identities.Capture(target, actual, plan.Trust);

        // Only the successful path logs, recording entry, version, architecture and trust text.
        _log.Info("下载完成并绑定文件身份。", new Dictionary<string, string>
        {
            ["条目"] = plan.EntryId,
            ["版本"] = plan.Version,
            ["架构"] = plan.Architecture,
            ["来源信任"] = plan.Trust.ChineseText,
        });

        // Completed is the only result that carries FinalPath and Identity.
        return new DownloadRunResult(
            DownloadOutcomeKind.Completed,
            "下载完成：哈希与来源信任均已核对，等待用户明确点击后再打开（安全优先于打开）。",
            target, actual, transfer.FinalUri, identity, transfer.Notes);
    }

    /// <summary>计算字节流的小写十六进制 SHA-256。</summary>
    /// <param name="bytes">字节流。</param>
    /// <returns>小写十六进制 SHA-256。</returns>
    public static string ComputeSha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// 下载后目的地是否与计划同源。主机名须经 <see cref="DownloadPlanFactory.SameHost"/>
    /// 判定相同，否则视为来源已变化（重定向/镜像）。
    /// </summary>
    /// <param name="finalUri">跟随重定向后的最终 URI。</param>
    /// <param name="plannedAssetUrl">计划中的资产 URL。</param>
    /// <returns>是否同源。</returns>
    public static bool SameOrigin(Uri finalUri, string plannedAssetUrl) =>
        Uri.TryCreate(plannedAssetUrl, UriKind.Absolute, out var planned)
        && DownloadPlanFactory.SameHost(planned.Host, finalUri.Host);

    /// <summary>尽力清理临时文件（容忍不存在与瞬时不可写）。</summary>
    /// <param name="temporary">要清理的临时文件路径。</param>
    private void Cleanup(string temporary)
    {
        // Only IO and access errors are caught and logged as a warning, so a failed deletion does
        // not replace the result RunAsync is returning; other exception types propagate to the
        // caller.
        try
        {
            if (_files.FileExists(temporary))
            {
                _files.DeleteFile(temporary);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("临时文件清理失败。", new Dictionary<string, string> { ["异常"] = ex.GetType().Name });
        }
    }
}
