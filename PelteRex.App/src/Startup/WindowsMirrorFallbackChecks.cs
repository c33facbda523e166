/*
 * Runs four offline regression scenarios against the Windows update controller, each in its own
 * folder under a fresh uniquely named subdirectory. Each scenario wires a scripted HTTP handler
 * into a controller built by Controller, which uses reflection to seed the controller's private
 * catalog, release, downloader and row state with one synthetic release mirrored on a.invalid and
 * b.invalid. The handler serves a 32-byte payload as complete, cut off after 5 bytes, or stalled
 * after 5 bytes, and it records hosts, Range and If-Range headers. Each scenario adds one
 * pass/fail entry with a diagnostic detail string.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using PelteRex.App.Distribution;
using PelteRex.App.Updates;
using PelteRex.Core;
using PelteRex.Core.Distribution;
using PelteRex.Core.Media;
using PelteRex.Platform.Windows.Desktop;
using PathGuard = PelteRex.Core.Paths.ReparseAwarePathGuard;

namespace PelteRex.App.Startup;

/// <summary>
/// <!-- zh: 用合成 Fixture 验证 Windows 更新的中断续传、超时暂停、镜像降级以及取消后刷新 -->
/// <!-- en: Verifies Windows update interruption resume, timeout pause, mirror fallback, and cancel-then-refresh with synthetic fixtures -->
/// </summary>
internal static class WindowsMirrorFallbackChecks
{
    public static async Task<IReadOnlyList<WindowsMirrorFallbackCheck>> RunAsync(StartupReport report, string directory)
    {
        var checks = new List<WindowsMirrorFallbackCheck>();

        // The path is made absolute before the guard inspects it, so the guard never sees a
        // relative path. A rejected path throws before anything is created on disk.
        directory = Path.GetFullPath(directory);
        if (!PathGuard.Instance.Inspect(directory, null).Ok)
            throw new IOException("离线回归目录不安全。");
        Directory.CreateDirectory(directory);
        // A new GUID-named subfolder keeps repeated runs from reading each other's partial files.
        // The folder itself is created later, when Controller calls CreateDirectory on each
        // scenario root.
        directory = Path.Combine(directory, "backend-fixture-" + Guid.NewGuid().ToString("N"));

        // The first catalog entry supplies the real product id, so the seeded row matches one the
        // controller already knows about. An empty catalog fails here.
        var productId = report.Catalog.Catalog.Entries[0].Id;
        var productName = report.Catalog.Catalog.Entries[0].OriginalName;
        // The payload is bytes 1 through 32. Its length and SHA-256 become the release's expected
        // size and hash, so any corruption in a resumed download fails verification.
        var payload = Enumerable.Range(1, 32).Select(x => (byte)x).ToArray();
        var release = Release(productId, productName, payload);
        // The scenarios run one after another, never in parallel. Each gets its own handler,
        // HttpClient and controller.
        await InterruptedIdentity(checks, report, Path.Combine(directory,"interrupted"), release, payload);
        await TimeoutPaused(checks, report, Path.Combine(directory,"timeouts"), release, payload);
        await StatelessFallback(checks, report, Path.Combine(directory,"fallback"), release, payload);
        await CancelThenRefresh(checks, report, Path.Combine(directory,"refresh"), release, payload);
        return checks;
    }

    private static async Task InterruptedIdentity(List<WindowsMirrorFallbackCheck> checks, StartupReport report,
        string root, DesktopRelease release, byte[] payload)
    {
        // Only the first request (call 1) is cut off after 5 bytes. Every later request is served
        // completely, and ranged requests get a 206 response.
        var handler = new FixtureHttp((request, call) => PackageResponse(request, payload, call == 1 ? PackageMode.Interrupt : PackageMode.Complete));
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var controller = Controller(report, root, release, http, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1), out var view);
        await controller.ExecuteForCheck(UpdateCenterAction.Download, release.ProductId);
        var pending = controller.PendingRequestForCheck(release.ProductId);
        // After the interruption, the pending request must stay pinned to the first mirror. The
        // second mirror must be untouched, and the row must offer Resume rather than a fresh
        // download.
        var firstLocked = pending?.SourceUri.Host == "a.invalid" && handler.HostCalls("b.invalid") == 0
            && view.Rows.Single(x => x.Id == release.ProductId).CanResume;
        await controller.ExecuteForCheck(UpdateCenterAction.Resume, release.ProductId);
        // A correct resume goes back to a.invalid, giving two calls there. It asks for "bytes=5-"
        // because 5 bytes were already written, and it sends the ETag from the first response as
        // If-Range. The cached package must then pass verification.
        var resumed = handler.HostCalls("a.invalid") == 2 && handler.HostCalls("b.invalid") == 0
            && handler.Ranges.Last() == "bytes=5-" && handler.IfRanges.Last() == "\"fixture\""
            && view.Rows.Single(x => x.Id == release.ProductId).IsCachedPackageVerified;
        Add(checks, "S10-WIN-BACKEND-01", firstLocked && resumed,
            $"pending={pending?.SourceUri.Host}; a={handler.HostCalls("a.invalid")}; b={handler.HostCalls("b.invalid")}; resumed={resumed}");
    }

    private static async Task TimeoutPaused(List<WindowsMirrorFallbackCheck> checks, StartupReport report,
        string root, DesktopRelease release, byte[] payload)
    {
        var results = new List<string>();
        var passed = true;
        // The first pass (idle) uses a 2 s total limit and a 180 ms idle limit. The second pass
        // (total) swaps them, so each pass trips a different limit while the stream hangs after 5
        // bytes.
        foreach (var total in new[] { false, true })
        {
            var handler = new FixtureHttp((request, _) => PackageResponse(request, payload, PackageMode.Stall));
            using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            using var controller = Controller(report, Path.Combine(root, total ? "total" : "idle"), release, http,
                total ? TimeSpan.FromMilliseconds(180) : TimeSpan.FromSeconds(2), total ? TimeSpan.FromSeconds(2) : TimeSpan.FromMilliseconds(180), out var view);
            await controller.ExecuteForCheck(UpdateCenterAction.Download, release.ProductId);
            var state = view.Rows.Single(x => x.Id == release.ProductId);
            var pending = controller.PendingRequestForCheck(release.ProductId);
            // A timeout counts as a pause, not a failure. The row must stay resumable, the request
            // must stay on a.invalid, and there must be no fallback to b.invalid.
            var ok = state.CanResume && pending?.SourceUri.Host == "a.invalid" && handler.HostCalls("b.invalid") == 0;
            passed &= ok;
            // The detail records state, CanResume and host for each pass. A failing run therefore
            // shows which of the two limits misbehaved.
            results.Add($"{(total ? "total" : "idle")}={state.DownloadState}/{state.CanResume}/{pending?.SourceUri.Host}");
        }
        Add(checks, "S10-WIN-BACKEND-02", passed, string.Join("; ", results));
    }

    private static async Task StatelessFallback(List<WindowsMirrorFallbackCheck> checks, StartupReport report,
        string root, DesktopRelease release, byte[] payload)
    {
        // The first mirror answers 503 with an empty body before any payload bytes are sent. The
        // second mirror serves the full file.
        var handler = new FixtureHttp((request, _) => request.RequestUri!.Host == "a.invalid"
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { RequestMessage = request, Content = new ByteArrayContent([]) }
            : PackageResponse(request, payload, PackageMode.Complete));
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var controller = Controller(report, root, release, http, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1), out var view);
        await controller.ExecuteForCheck(UpdateCenterAction.Download, release.ProductId);
        var ready = view.Rows.Single(x => x.Id == release.ProductId);
        // The check expects exactly one attempt per mirror, ending in a verified cached package.
        // That means the controller moved to b.invalid after the 503 without retrying a.invalid.
        Add(checks, "S10-WIN-BACKEND-03", handler.HostCalls("a.invalid") == 1 && handler.HostCalls("b.invalid") == 1
            && ready.IsCachedPackageVerified, $"a={handler.HostCalls("a.invalid")}; b={handler.HostCalls("b.invalid")}; cached={ready.IsCachedPackageVerified}");
    }

    private static async Task CancelThenRefresh(List<WindowsMirrorFallbackCheck> checks, StartupReport report,
        string root, DesktopRelease release, byte[] payload)
    {
        // A fresh P-256 key signs the catalog envelope. Its public key is registered below as the
        // only trust anchor, so only this envelope can validate.
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var catalog = new DistributionCatalog(1, "stable", 2, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1), [release]);
        var envelope = DistributionCatalogCodec.Sign(catalog, key, "BACKEND-FIXTURE");
        // Requests for /catalog.json get the signed envelope. Every other path gets a package that
        // breaks after 5 bytes, which leaves a pending request and a .part file behind.
        var handler = new FixtureHttp((request, call) => request.RequestUri!.AbsolutePath == "/catalog.json"
            ? new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new StringContent(envelope, System.Text.Encoding.UTF8, "application/json") }
            : PackageResponse(request, payload, PackageMode.Interrupt));
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var controller = Controller(report, root, release, http, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1), out var view,
            [new DistributionTrustAnchor("BACKEND-FIXTURE", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                ["https://a.invalid", "https://b.invalid"])]);
        await controller.ExecuteForCheck(UpdateCenterAction.Download, release.ProductId);
        var pending = controller.PendingRequestForCheck(release.ProductId);
        // The partial file path is taken before Cancel, while the pending request still exists.
        // When there is no pending request the path is empty, and File.Exists on it reports false.
        var part = pending is null ? "" : Path.Combine(pending.DestinationDirectory, pending.FileName + ".part");
        await controller.ExecuteForCheck(UpdateCenterAction.Cancel, release.ProductId);
        await controller.ExecuteForCheck(UpdateCenterAction.Refresh, null);
        var ok = pending?.SourceUri.Host == "a.invalid" && !File.Exists(part)
            && controller.PendingRequestForCheck(release.ProductId) is null && handler.CatalogCalls == 1;
        Add(checks, "S10-WIN-BACKEND-04", ok,
            $"identity={pending?.SourceUri.Host}; part={File.Exists(part)}; catalogCalls={handler.CatalogCalls}");
    }

    private static WindowsUpdateController Controller(StartupReport report, string root, DesktopRelease release,
        HttpClient http, TimeSpan total, TimeSpan idle, out WindowsUpdateCenter view,
        IReadOnlyCollection<DistributionTrustAnchor>? anchors = null)
    {
        Directory.CreateDirectory(root);
        view = new WindowsUpdateCenter();
        // The report copy resolves its paths under the scenario root, so downloads and state stay
        // inside the fixture folder. It also permits the restricted action.
        var scoped = report with
        {
            Paths = Core.Paths.PelteRexPaths.Resolve(root),
            RestrictedAction = RestrictedActionDecision.Allow("合成离线介质")
        };
        // The catalog URI, the optional trust anchors and the HTTP client are real inputs. The
        // media probe, uninstall snapshot, trust verifier and process launcher are fixtures that
        // never touch the machine.
        var services = new WindowsUpdateServices(new Uri("https://a.invalid/catalog.json"), anchors ?? [],
            new FixtureMedia(), http, () => new WindowsUninstallSnapshot([], []),
            new WindowsInstallerOpenService(new FixtureTrust(), new FixtureProcess()), () => false);
        var controller = new WindowsUpdateController(view, scoped, services, total, idle);
        // These reflection writes replace state that the constructor would otherwise load. They
        // must run before the rows are pushed to the view. Field names are matched exactly; a
        // missing field throws from the null-forgiving lookup.
        Set(controller, "_catalog", new DistributionCatalog(1, "stable", 1, DateTimeOffset.UtcNow.AddMinutes(-1),
            DateTimeOffset.UtcNow.AddDays(1), [release]));
        Get<Dictionary<string, DesktopRelease>>(controller, "_releases")[release.ProductId] = release;
        // Mirror order sets fallback order: a.invalid is tried first and b.invalid second,
        // matching the release's DownloadUrls.
        Set(controller, "_downloader", new ResumableDownloader(http, [new Uri("https://a.invalid"), new Uri("https://b.invalid")]));
        var rows = Get<Dictionary<string, UpdateCenterRow>>(controller, "_rows");
        // The row must already exist in the controller's dictionary, or the indexer throws. Only
        // CanDownload is switched on; the other row fields are kept.
        rows[release.ProductId] = rows[release.ProductId] with { CanDownload = true };
        view.SetRows(rows.Values);
        view.SetReadOnly(null);
        // The product row is selected so that actions sent to the controller apply to it.
        view.TrySelectRow(release.ProductId);
        return controller;
    }

    private static DesktopRelease Release(string id, string name, byte[] payload)
    {
        // The architecture comes from the running OS, for example "x64", so the release matches
        // the host. The size is 32 and the hash is the lowercase hex SHA-256 of the payload.
        var release = new DesktopRelease(id, name, "1.0", "windows", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            "fixture.exe", payload.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant(),
            [], true, true, "SYNTHETIC_ONLY", "https://vendor.invalid", "Fixture", [name]);
        // The release is built first because RelativePackagePath needs it. The copy then gets
        // identical package paths on both mirror hosts.
        return release with
        {
            DownloadUrls = ["https://a.invalid/" + DistributionCatalogCodec.RelativePackagePath(release),
                "https://b.invalid/" + DistributionCatalogCodec.RelativePackagePath(release)],
            MinimumWindowsVersion = "10.0.17763", InstallationContract = "SINGLE_FILE_SELF_CONTAINED"
        };
    }

    private static HttpResponseMessage PackageResponse(HttpRequestMessage request, byte[] payload, PackageMode mode)
    {
        // Only Complete mode honours a Range header, and it expects exactly one range. A suffix
        // range with no start falls through to a full 200 response.
        if (mode is PackageMode.Complete && request.Headers.Range?.Ranges.Single().From is { } start)
        {
            // For start 5, this sends payload[5..], which is 27 bytes, with Content-Range "bytes
            // 5-31/32".
            var response = Response(request, new MemoryStream(payload[(int)start..], false), payload.Length - start);
            response.StatusCode = HttpStatusCode.PartialContent;
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, payload.Length - 1, payload.Length);
            return response;
        }
        return mode switch
        {
            // zh: SYNTHETIC_INTERRUPTION 只模拟原子补丁的 I/O 中断，不使用真实安装行为。
            // en: SYNTHETIC_INTERRUPTION only simulates an atomic-patch I/O interruption, with no real installation behavior.
            PackageMode.Interrupt => Response(request, new PrefixStream(payload[..5], false), payload.Length),
            PackageMode.Stall => Response(request, new PrefixStream(payload[..5], true), payload.Length),
            _ => Response(request, new MemoryStream(payload, false), payload.Length)
        };
    }

    /// <summary>
    /// Every response built here carries the same strong ETag, which the resume check compares with
    /// If-Range. Content-Length is always the declared length, even when the stream delivers fewer
    /// bytes.
    /// </summary>
    private static HttpResponseMessage Response(HttpRequestMessage request, Stream stream, long length)
    {
        var content = new StreamContent(stream);
        content.Headers.ContentLength = length;
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = content,
            Headers = { ETag = new EntityTagHeaderValue("\"fixture\"") }
        };
    }

    private static void Add(List<WindowsMirrorFallbackCheck> checks, string id, bool passed, string detail) =>
        checks.Add(new WindowsMirrorFallbackCheck(id, passed, detail));
    private static void Set(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);
    private static T Get<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// The call number passed to the delegate is 1-based and counts every request, including
    /// catalog fetches.
    /// </summary>
    private sealed class FixtureHttp(Func<HttpRequestMessage, int, HttpResponseMessage> response) : HttpMessageHandler
    {
        private int _calls;
        private readonly List<string> _hosts = [];
        public List<string> Ranges { get; } = [];
        public List<string> IfRanges { get; } = [];
        public int CatalogCalls { get; private set; }
        public int HostCalls(string host) => _hosts.Count(x => x == host);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            _hosts.Add(request.RequestUri!.Host);
            if (request.RequestUri.AbsolutePath == "/catalog.json") CatalogCalls++;
            // A request without the header adds null, so the lists stay aligned one entry per
            // request.
            Ranges.Add(request.Headers.Range?.ToString()!);
            IfRanges.Add(request.Headers.IfRange?.ToString()!);
            return Task.FromResult(response(request, Interlocked.Increment(ref _calls)));
        }
    }

    /// <summary>
    /// Only the Memory-based ReadAsync yields data. The synchronous members throw, so the stream
    /// works only with consumers that read asynchronously.
    /// </summary>
    private sealed class PrefixStream(byte[] prefix, bool stall) : Stream
    {
        private int _position;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (_position < prefix.Length)
            {
                // The prefix is handed out in chunks no larger than the caller's buffer. For a
                // 5-byte prefix and a 4-byte buffer, the reads return 4, then 1.
                var count = Math.Min(buffer.Length, prefix.Length - _position);
                prefix.AsMemory(_position, count).CopyTo(buffer);
                _position += count;
                return count;
            }
            // Once the prefix is used up, non-stall mode fails like a dropped connection. The
            // download then holds 5 bytes and an incomplete body.
            if (!stall) throw new IOException("SYNTHETIC_INTERRUPTION");
            // In stall mode the read waits until the reader's token is cancelled. That is how the
            // timeout scenarios trigger the controller's total or idle limit.
            await Task.Delay(Timeout.InfiniteTimeSpan, token);
            return 0;
        }
    }

    private sealed class FixtureMedia : IAuthorizationMediaProbe
    {
        /// <summary>
        /// The probe reports a confirmed original medium for every call, with no real hardware
        /// access.
        /// </summary>
        public Task<MediaIdentityResult> ProbeAsync(CancellationToken token) => Task.FromResult(
            new MediaIdentityResult(MediaIdentityOutcome.ConfirmedOriginal, "SYNTHETIC", "离线夹具", "2026-10-06"));
    }

    private sealed class FixtureTrust : IWindowsFileTrustVerifier
    {
        /// <summary>
        /// Every path is reported as trusted, and the publisher it was asked about is echoed back.
        /// </summary>
        public InstallerTrustResult VerifyPublisher(string path, string publisher) =>
            new(InstallerTrustStatus.Trusted, publisher, "未调用的合成端口");
    }

    private sealed class FixtureProcess : IWindowsProcessLauncher
    {
        /// <summary>
        /// Opening always fails, and no process is started.
        /// </summary>
        public ProcessOpenResult OpenExactPath(string path) => new(false, "离线检查禁止启动进程");
    }

    private enum PackageMode { Complete, Interrupt, Stall }
}
