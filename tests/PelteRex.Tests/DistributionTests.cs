/*
 * Tests the signed distribution catalog, the resumable downloader and the distribution task store.
 * Catalogs are signed with a fresh P-256 key through the publisher, then checked against a trust
 * anchor built from the same key. The tests cover expiry, replay against a checkpoint, foreign
 * keys, and recovery acceptance of expired catalogs. Download tests drive ResumableDownloader
 * through a scripted HttpMessageHandler that counts calls and records the Range and If-Range
 * headers. PrefixStream sends a few bytes and then breaks or stalls, which simulates interruptions
 * and timeouts. Partial files are then checked on disk as resumable, deleted or completed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using PelteRex.Core.Distribution;
using Xunit;

namespace PelteRex.Tests;

public sealed class DistributionTests : IDisposable
{
    /// <summary>
    /// Origin is the only host named in the trust anchor and in the publisher's allowed origins.
    /// Mirror is used only where a downloader is built with it.
    /// </summary>
    private const string Origin = "https://dl.example.test";
    private const string Mirror = "https://mirror.example.test";
    /// <summary>
    /// A 32-byte payload holding the values 1 to 32.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(1, 32).Select(x => (byte)x).ToArray();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-dist-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The private half is written as PEM for the publisher. The public half becomes the base64
    /// SubjectPublicKeyInfo in the anchors.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _pem;

    public DistributionTests()
    {
        Directory.CreateDirectory(_root);
        _pem = Path.Combine(_root, "operator.pem");
        File.WriteAllText(_pem, _key.ExportECPrivateKeyPem());
    }

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task PublishedCatalogIsVerifiedByCodecAndClientAndCheckpointed()
    {
        // Issued a minute ago, so "now" falls inside the catalog's one-day validity window.
        var envelope = Sign(Catalog(2, DateTimeOffset.UtcNow.AddMinutes(-1)));
        var anchors = Anchors(_key);
        Assert.True(DistributionCatalogCodec.Verify(envelope, anchors, DateTimeOffset.UtcNow).Accepted);

        // The handler answers any request with the envelope text, so the client sees exactly what
        // the publisher wrote.
        using var http = new HttpClient(new Handler((r, _) => Text(r, envelope)));
        var store = new CatalogCheckpointStore(Path.Combine(_root, "checkpoint.json"));
        var fetched = await new DistributionCatalogClient(http).FetchAsync(
            new Uri(Origin + "/catalog.json"), anchors, DateTimeOffset.UtcNow, store.Read(), CancellationToken.None);
        Assert.True(fetched.Accepted, fetched.ChineseMessage);
        // The client must return the envelope text unchanged, not a re-serialised copy.
        Assert.Equal(envelope, fetched.SignedEnvelope);
        store.Save(fetched);
        // After Save, the checkpoint file holds the accepted catalog's sequence, 2.
        Assert.Equal(2, store.Read()!.Sequence);
    }

    [Fact]
    public void ReplayExpiryAndForeignKeyAreRefused()
    {
        var now = DateTimeOffset.UtcNow;
        var current = DistributionCatalogCodec.Verify(Sign(Catalog(2, now.AddMinutes(-1))), Anchors(_key), now);
        // The checkpoint records sequence 2 and the payload hash of the accepted catalog.
        var checkpoint = new CatalogCheckpoint(current.Catalog!.Sequence, current.PayloadSha256!);

        // Sequence 1 is below the checkpoint's 2, so a validly signed older catalog counts as a
        // replay.
        var older = Sign(Catalog(1, now.AddMinutes(-1)));
        Assert.Equal("CATALOG_REPLAY", DistributionCatalogCodec.Verify(older, Anchors(_key), now, checkpoint).Code);
        // Two days after issue is past the issued-plus-one-day expiry set by Catalog.
        Assert.Equal("CATALOG_EXPIRED", DistributionCatalogCodec.Verify(current.SignedEnvelope!, Anchors(_key), now.AddDays(2)).Code);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The anchor keeps key id k1 but carries a different public key, so the signature cannot
        // verify.
        Assert.Equal("BAD_DISTRIBUTION_SIGNATURE", DistributionCatalogCodec.Verify(current.SignedEnvelope!, Anchors(foreign), now).Code);
    }

    [Fact]
    public async Task InterruptedDownloadResumesToVerifiedFile()
    {
        // The first call sends 5 bytes and then throws IOException. The second returns 206 with
        // bytes 5 to 31 of 32, the remainder of the payload.
        var handler = new Handler((r, call) => call == 1
            ? Body(r, new PrefixStream(Payload[..5], stall: false))
            : Partial(r, 5, Payload.Length - 1, Payload.Length));
        using var http = new HttpClient(handler);
        var downloader = new ResumableDownloader(http, [new Uri(Origin)]);
        var request = Request(Origin);

        // The interrupted first attempt must report Incomplete and leave a partial state that
        // InspectPartialState can read back.
        var first = await downloader.DownloadAsync(request);
        Assert.Equal(ResumableDownloadResult.Incomplete, first.Result);
        Assert.Equal(ResumableDownloadResult.Incomplete, downloader.InspectPartialState(request)!.Result);

        var second = await downloader.DownloadAsync(request);
        Assert.Equal(ResumableDownloadResult.ResumedSuccess, second.Result);
        // Index 1 is the second call. It must ask for bytes=5- and send the ETag "e1" from the
        // first response as If-Range.
        Assert.Equal(("bytes=5-", "\"e1\""), (handler.Ranges[1], handler.IfRanges[1]));
        Assert.Equal(Payload, File.ReadAllBytes(second.FinalPath!));
        // After completion no partial state is reported and no *.part files remain in the
        // destination.
        Assert.Null(downloader.InspectPartialState(request));
        Assert.Empty(Directory.GetFiles(request.DestinationDirectory, "*.part*"));
        Assert.Equal(ResumableDownloadResult.Success, (await downloader.InspectCompletedAsync(request))!.Result);
    }

    [Theory]
    [InlineData("idle")]
    [InlineData("total")]
    [InlineData("cancel")]
    public async Task TimeoutOrCancelKeepsPartialFileAsResumable(string stop)
    {
        // With stall set, the stream waits after its 5 bytes until the read is cancelled, rather
        // than failing.
        using var http = new HttpClient(new Handler((r, _) => Body(r, new PrefixStream(Payload[..5], stall: true))));
        var downloader = new ResumableDownloader(http, [new Uri(Origin)]);
        // Only the selected mechanism uses 150 ms. The other limits stay at 30 seconds, so each
        // case shows that one stop path works alone.
        var shortTime = TimeSpan.FromMilliseconds(150);
        var request = Request(Origin) with
        {
            IdleTimeout = stop == "idle" ? shortTime : TimeSpan.FromSeconds(30),
            TotalTimeout = stop == "total" ? shortTime : TimeSpan.FromSeconds(30),
        };
        using var cancel = new CancellationTokenSource();
        if (stop == "cancel") cancel.CancelAfter(shortTime);

        // WaitAsync turns a downloader that ignores its timeouts into a TimeoutException after 10
        // seconds, instead of a hung test run.
        var outcome = await downloader.DownloadAsync(request, cancellationToken: cancel.Token).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ResumableDownloadResult.Incomplete, outcome.Result);
        // The five bytes received before the stop must stay in setup.exe.part, so a later call can
        // resume from them.
        Assert.Equal(5, new FileInfo(Path.Combine(request.DestinationDirectory, "setup.exe.part")).Length);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ServerErrorLeavesNothingSoTheNextMirrorCompletes(bool connectionFails)
    {
        // Requests to the origin host fail, either with a thrown connection error or with a 503.
        // Any other host gets the full payload with 200.
        var handler = new Handler((r, _) => r.RequestUri!.Host != "dl.example.test" ? Body(r, new MemoryStream(Payload))
            : connectionFails ? throw new HttpRequestException("refused")
            : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { RequestMessage = r });
        using var http = new HttpClient(handler);
        var downloader = new ResumableDownloader(http, [new Uri(Origin), new Uri(Mirror)]);

        var failed = await downloader.DownloadAsync(Request(Origin));
        Assert.Equal(ResumableDownloadResult.RetryableFailure, failed.Result);
        // A failed origin attempt that received no body must leave no partial state behind.
        Assert.Null(downloader.InspectPartialState(Request(Origin)));
        var next = await downloader.DownloadAsync(Request(Mirror));
        Assert.Equal(ResumableDownloadResult.Success, next.Result);

        // A host that was not passed to the constructor is refused with Failed.
        var outside = await downloader.DownloadAsync(Request("https://other.example.test"));
        Assert.Equal(ResumableDownloadResult.Failed, outside.Result);
        // Only two sends happened, origin and mirror, so the outside URL was refused before any
        // HTTP request.
        Assert.Equal(2, handler.Ranges.Count);
    }

    [Fact]
    public async Task CancelAndDeleteRemovesPartialFile()
    {
        // A non-stalling prefix makes the first download leave a 5-byte partial file to cancel.
        using var http = new HttpClient(new Handler((r, _) => Body(r, new PrefixStream(Payload[..5], stall: false))));
        var downloader = new ResumableDownloader(http, [new Uri(Origin)]);
        var request = Request(Origin);
        await downloader.DownloadAsync(request);

        var outcome = await downloader.CancelAndDeletePartialAsync(request);
        Assert.Equal(ResumableDownloadResult.Cancelled, outcome.Result);
        Assert.Empty(Directory.GetFiles(request.DestinationDirectory));
    }

    [Fact]
    public async Task ResumeRefusesWrongContentRangeRestartsOn200AndDropsWrongHash()
    {
        // Each request takes the next scripted response in order, one per call.
        var responses = new Queue<Func<HttpRequestMessage, HttpResponseMessage>>([
            r => Body(r, new PrefixStream(Payload[..5], stall: false)),
            r => Partial(r, 6, Payload.Length - 1, Payload.Length),
            r => Body(r, new MemoryStream(Payload)),
            r => Body(r, new MemoryStream(Payload)),
        ]);
        using var http = new HttpClient(new Handler((r, _) => responses.Dequeue()(r)));
        var downloader = new ResumableDownloader(http, [new Uri(Origin)]);
        var request = Request(Origin);
        await downloader.DownloadAsync(request);

        Assert.Equal(ResumableDownloadResult.Failed, (await downloader.DownloadAsync(request)).Result);
        Assert.Equal(5, downloader.InspectPartialState(request)!.BytesReceived);
        Assert.Equal(ResumableDownloadResult.Success, (await downloader.DownloadAsync(request)).Result);

        var wrong = await downloader.DownloadAsync(request with { FileName = "other.exe", Sha256 = new string('0', 64) });
        Assert.Equal(ResumableDownloadResult.Failed, wrong.Result);
        // The mismatched other.exe leaves no file, and the earlier setup.exe is untouched.
        Assert.Equal(["setup.exe"], Directory.GetFiles(request.DestinationDirectory).Select(Path.GetFileName));
    }

    [Fact]
    public void RecoveryAcceptsExpiredAuthenticCatalogOnly()
    {
        // Three days after issue is past the one-day expiry, so ordinary verification would refuse
        // this catalog.
        var issued = DateTimeOffset.UtcNow.AddMinutes(-1);
        var envelope = Sign(Catalog(2, issued));
        var later = issued.AddDays(3);

        // Recovery verification skips the expiry check but still requires a valid signature.
        var recovered = DistributionTaskStore.VerifyForRecovery(envelope, Anchors(_key), later, null);
        Assert.True(recovered.Accepted);
        Assert.Equal(envelope, recovered.SignedEnvelope);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(DistributionTaskStore.VerifyForRecovery(envelope, Anchors(foreign), later, null).Accepted);
        // Sequence 3 is verified within its own validity window only to obtain its payload hash
        // for the checkpoint.
        var newer = DistributionCatalogCodec.Verify(Sign(Catalog(3, issued)), Anchors(_key), issued.AddMinutes(1));
        // Even during recovery, a checkpoint at sequence 3 makes the sequence 2 envelope a replay.
        Assert.Equal("CATALOG_REPLAY", DistributionTaskStore.VerifyForRecovery(
            envelope, Anchors(_key), later, new CatalogCheckpoint(3, newer.PayloadSha256!)).Code);
    }

    [Fact]
    public void TaskMatchesOnlyItsOwnRelease()
    {
        var release = Release();
        // The request is built from the release's own fields: first URL, version, size, hash, and
        // a product/version/architecture directory.
        var request = new ResumableDownloadRequest(new Uri(release.DownloadUrls[0]), release.Version, release.SizeBytes, release.Sha256,
            Path.Combine(_root, release.ProductId, release.Version, release.Architecture), release.FileName, TimeSpan.FromHours(4), TimeSpan.FromMinutes(1));

        Assert.True(DistributionTaskStore.MatchesRelease(request, release));
        // Changing the release hash, moving the source to the mirror URL, or changing the product
        // id each breaks the match.
        Assert.False(DistributionTaskStore.MatchesRelease(request, release with { Sha256 = new string('0', 64) }));
        Assert.False(DistributionTaskStore.MatchesRelease(request with { SourceUri = new Uri(Mirror + "/setup.exe") }, release));
        Assert.False(DistributionTaskStore.MatchesRelease(request, release with { ProductId = "CAT-02" }));
    }

    [Fact]
    public void TaskStoreProtectionIsWindowsOnlyAndFailsAsTheControllerCatches()
    {
        var path = Path.Combine(_root, "state", "distribution-tasks.dpapi");
        var store = new DistributionTaskStore(path);
        var snapshot = new DistributionTaskSnapshot("envelope", new Dictionary<string, ResumableDownloadRequest> { ["CAT-01"] = Request(Origin) });
        // Reading before any save returns null when no file exists.
        Assert.Null(store.Read());
        // On Windows the snapshot must round-trip, and the restored request must equal the
        // original record.
        if (OperatingSystem.IsWindows())
        {
            store.Save(snapshot);
            Assert.Equal(Request(Origin), store.Read()!.Tasks["CAT-01"]);
            return;
        }
        // Off Windows, Save must throw IOException without creating the file. Read of arbitrary
        // bytes must throw IOException as well.
        Assert.Throws<IOException>(() => store.Save(snapshot));
        Assert.False(File.Exists(path));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Throws<IOException>(() => store.Read());
    }

    /// <summary>
    /// The URL path ends in setup.exe, matching FileName, and the declared size and hash are those
    /// of the 32-byte payload.
    /// </summary>
    private ResumableDownloadRequest Request(string origin) => new(
        new Uri(origin + "/packages/CAT-01/setup.exe"), "1.2.0", Payload.Length,
        Convert.ToHexString(SHA256.HashData(Payload)).ToLowerInvariant(),
        Path.Combine(_root, "downloads"), "setup.exe", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

    private static DesktopRelease Release()
    {
        var release = new DesktopRelease("CAT-01", "示例助手", "1.2.0", "windows", "x64", "setup.exe", Payload.Length,
            Convert.ToHexString(SHA256.HashData(Payload)).ToLowerInvariant(), [], true, true, "APPROVAL-1",
            "https://vendor.example.test/release", "Vendor", ["示例助手"])
        { MinimumWindowsVersion = "10.0.19041", InstallationContract = "SINGLE_FILE_SELF_CONTAINED" };
        // The download URL is attached after construction because RelativePackagePath takes the
        // release itself.
        return release with { DownloadUrls = [Origin + "/" + DistributionCatalogCodec.RelativePackagePath(release)] };
    }

    /// <summary>
    /// Every catalog built here expires exactly one day after issue and carries the single release.
    /// </summary>
    private static DistributionCatalog Catalog(long sequence, DateTimeOffset issued) =>
        new(1, "stable", sequence, issued, issued.AddDays(1), [Release()]);

    /// <summary>
    /// Each envelope goes to its own uniquely named file, and the signed text is read back for the
    /// tests to reuse.
    /// </summary>
    private string Sign(DistributionCatalog catalog)
    {
        var output = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".envelope.json");
        var result = DistributionPublisher.SignApprovedCatalog(catalog, _pem, "k1", output, [Origin]);
        Assert.True(result.Ok, result.ChineseMessage);
        return File.ReadAllText(output);
    }

    /// <summary>
    /// The key id k1 matches the one Sign passes to the publisher, so only the key bytes decide
    /// acceptance.
    /// </summary>
    private static DistributionTrustAnchor[] Anchors(ECDsa key) =>
        [new("k1", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), [Origin])];

    private static HttpResponseMessage Text(HttpRequestMessage request, string text) =>
        new(HttpStatusCode.OK) { RequestMessage = request, Content = new StringContent(text) };

    /// <summary>
    /// Content-Length is always the full 32 bytes, even for a prefix stream, so the downloader sees
    /// a short body as an interruption. The ETag "e1" gives resumes an If-Range value.
    /// </summary>
    private static HttpResponseMessage Body(HttpRequestMessage request, Stream body)
    {
        var content = new StreamContent(body);
        content.Headers.ContentLength = Payload.Length;
        return new(HttpStatusCode.OK) { RequestMessage = request, Content = content, Headers = { ETag = new EntityTagHeaderValue("\"e1\"") } };
    }

    /// <summary>
    /// Reuses Body for the ETag, then turns the response into 206 and describes it with a
    /// Content-Range of from-to/length. The from value may differ from the range requested.
    /// </summary>
    private static HttpResponseMessage Partial(HttpRequestMessage request, long from, long to, long length)
    {
        var response = Body(request, new MemoryStream(Payload[(int)from..]));
        response.StatusCode = HttpStatusCode.PartialContent;
        response.Content.Headers.ContentLength = Payload.Length - from;
        response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, length);
        return response;
    }

    private sealed class Handler(Func<HttpRequestMessage, int, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<string?> Ranges { get; } = [];
        public List<string?> IfRanges { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Ranges.Add(request.Headers.Range?.ToString());
            IfRanges.Add(request.Headers.IfRange?.ToString());
            // Ranges.Count after the Add is the 1-based number of this call, which the respond
            // callback uses to script per-call answers.
            return Task.FromResult(respond(request, Ranges.Count));
        }
    }

    /// <summary>Sends the prefix, then fails (an interruption) or waits until cancelled (a stall).</summary>
    private sealed class PrefixStream(byte[] prefix, bool stall) : Stream
    {
        private int _position;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// The synchronous Read blocks on ReadAsync with no token, so a stalling stream read this
        /// way would never return.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (_position < prefix.Length)
            {
                // Copies as much of the rest of the prefix as fits in the caller's buffer. A
                // 5-byte prefix read into a 3-byte buffer takes two calls, returning 3 and then 2.
                var count = Math.Min(buffer.Length, prefix.Length - _position);
                prefix.AsMemory(_position, count).CopyTo(buffer);
                _position += count;
                return count;
            }
            if (!stall) throw new IOException("interrupted");
            // Only cancelling the token ends the wait, surfacing as a cancellation exception
            // instead of end-of-stream.
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        }
    }
}
