/*
 * Tests download planning, the coordinated download pipeline, signed release manifests and path
 * safety. DownloadPlanFactory is checked against the shipped catalog and a frozen fixture variant,
 * including refusal of unverified bindings and foreign hosts. DownloadCoordinator runs transport,
 * hash, manifest verification and a final move, with StubHandler serving HTTP. The tests check
 * that only a fully verified file ever lands in the directory. Manifests are built and signed with
 * a per-test P-256 key and served by revision through Source. PathSafety is probed with unsafe
 * leaf names and paths.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelteRex.Core.Catalog;
using PelteRex.Core.Download;
using PelteRex.Core.Transactions;
using PelteRex.Fixtures;
using Xunit;

namespace PelteRex.Tests;

public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// Source returns the manifest only for this revision, and Plan and Manifest both carry it, so
    /// a mismatch makes the manifest look absent.
    /// </summary>
    private const string Revision = "PELTEREX-CATALOG-20261001-05";
    private const string AssetUrl = "https://downloads.workbuddy.example/setup-1.0.0-x64.exe";
    /// <summary>
    /// The 200,000 bytes follow i*7 truncated to a byte, so the values wrap. For example, i=37
    /// gives 259, stored as 3.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    /// <summary>
    /// A single shared instance, so the plan test can assert that the factory keeps the same
    /// reference.
    /// </summary>
    private static readonly TrustBasis ManifestTrust = new(TrustBasisKind.OfficialReleaseManifest, "测试清单", "2026-10-02");

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelterex-dl-" + Guid.NewGuid().ToString("N"));
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public DownloadTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        _key.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Plan_ShippedCatalogRefuses_FrozenVariantPlans()
    {
        // The shipped catalog is copied beside the test assembly under data/.
        var shipped = Path.Combine(AppContext.BaseDirectory, "data", "PELTEREX_AGENT_CATALOG_v0.5.json");
        var request = new DownloadPlanRequest(FixtureCatalog.FrozenEntryId, FixtureCatalog.FrozenVersion,
            FixtureCatalog.FrozenArchitecture, FixtureCatalog.FrozenAssetUrl, FixtureCatalog.FrozenSha256);
        var downloads = Path.Combine(_dir, "downloads");

        var load = CatalogStartup.Load(shipped, CatalogContract.ExpectedSha256).Load;
        var refused = DownloadPlanFactory.Create(load.Catalog!, CatalogBinding.FromLoad(load, true), request, downloads, ManifestTrust);
        Assert.False(refused.Ok);
        Assert.Null(refused.Plan);
        // The shipped catalog does not mark the requested entry as frozen, so planning is refused
        // with no plan.
        Assert.Equal(DownloadPlanFactory.DenyNotFrozen, refused.ReasonCode);

        var variant = FixtureCatalog.CreateFrozenVariant(shipped, Path.Combine(_dir, "frozen.json"));
        // The variant is loaded with its own digest as the expected hash, so the load succeeds on
        // the modified content.
        var frozen = CatalogStartup.Load(variant, Sha256(File.ReadAllBytes(variant))).Load;
        var planned = DownloadPlanFactory.Create(frozen.Catalog!, FixtureCatalog.VerifiedBinding(frozen), request, downloads, ManifestTrust);

        Assert.True(planned.Ok, planned.ChineseReason);
        // The local name comes from the frozen fixture entry, not from the asset URL.
        Assert.Equal("workbuddy-0.0.0-fixture-x64.exe", planned.Plan!.LocalFileName);
        Assert.Same(ManifestTrust, planned.Plan.Trust);
        Assert.Equal(Revision, planned.Plan.CatalogRevision);

        // The same frozen entry with an unverified catalog binding or a foreign host is refused.
        var unverified = DownloadPlanFactory.Create(frozen.Catalog!, CatalogBinding.FromLoad(frozen, false), request, downloads, ManifestTrust);
        Assert.Equal(DownloadPlanFactory.DenyUnverifiedCatalog, unverified.ReasonCode);
        var foreign = DownloadPlanFactory.Create(frozen.Catalog!, FixtureCatalog.VerifiedBinding(frozen),
            request with { AssetUrl = "https://mirror.example/workbuddy-setup.exe" }, downloads, ManifestTrust);
        Assert.Equal(DownloadPlanFactory.DenyUntrustedOrigin, foreign.ReasonCode);
    }

    [Fact]
    public async Task CoordinatedDownload_TransportHashManifestThenMove()
    {
        var plan = Plan(Sha256(Payload));
        var handler = new StubHandler(_ => Ok(Payload));
        var coordinator = Coordinator(handler, Manifest(Entry(Payload)));

        var result = await coordinator.RunAsync(plan, _dir, null, CancellationToken.None);

        Assert.Equal(DownloadOutcomeKind.Completed, result.Kind);
        var target = Path.Combine(_dir, plan.LocalFileName);
        Assert.Equal(target, result.FinalPath);
        Assert.Equal(Payload, File.ReadAllBytes(target));
        // The target is the only file left in the directory, so no temporary or partial file
        // remained after the move.
        Assert.Equal(new[] { target }, Directory.GetFiles(_dir));
        Assert.Equal(Sha256(Payload), result.Identity!.Sha256);
        // Exactly one HTTP request was made, to the plan's asset URL.
        Assert.Equal(AssetUrl, handler.Requests.Single().ToString());
    }

    [Theory]
    [InlineData("wrong-hash")]
    [InlineData("source-changed")]
    [InlineData("cancel")]
    [InlineData("manifest-refuses")]
    public async Task CoordinatedDownload_InterruptionLeavesNothingInPlace(string scenario)
    {
        using var cancel = new CancellationTokenSource();
        // In the wrong-hash case the plan expects the digest of different bytes, so the
        // transferred file fails the hash check.
        var plan = Plan(scenario == "wrong-hash" ? Sha256(Encoding.UTF8.GetBytes("other")) : Sha256(Payload));
        // In the source-changed case the response claims to come from another host, as after a
        // redirect. StubHandler keeps that RequestMessage because it only fills a missing one.
        var handler = new StubHandler(request => scenario == "source-changed"
            ? Ok(Payload, new Uri("https://cdn.elsewhere.example/setup.exe"))
            : Ok(Payload));
        // The manifest entry's version 9.9.9 differs from the plan's 1.0.0, so the manifest check
        // refuses an otherwise correct file.
        var manifest = Manifest(scenario == "manifest-refuses" ? Entry(Payload) with { Version = "9.9.9" } : Entry(Payload));
        // The first progress report with any bytes cancels the shared token partway through the
        // transfer.
        IProgress<DownloadProgress>? progress = scenario == "cancel" ? new CancelOnBytes(cancel) : null;

        var result = await Coordinator(handler, manifest).RunAsync(plan, _dir, progress, cancel.Token);

        var expected = scenario switch
        {
            "source-changed" => DownloadOutcomeKind.SourceChanged,
            "cancel" => DownloadOutcomeKind.Cancelled,
            _ => DownloadOutcomeKind.Failed,
        };
        Assert.Equal(expected, result.Kind);
        Assert.Null(result.FinalPath);
        Assert.Null(result.Identity);
        // No file, partial or final, may remain for any of the four interruptions.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task CoordinatedDownload_UnsafeLocalNameBlocksBeforeTransfer()
    {
        var transport = new MockDownloadTransport();
        // The scripted verifier would pass, so only the local-name check can block this run.
        var coordinator = new DownloadCoordinator(RealFileOperations.Instance, transport,
            new ScriptedIntegrityVerifier { Kind = IntegrityVerdictKind.Verified }, new FixtureIdentityProvider());

        // A backslash parent segment makes the local name escape the destination directory.
        var result = await coordinator.RunAsync(Plan(Sha256(Payload)) with { LocalFileName = "..\\evil.exe" }, _dir, null, CancellationToken.None);

        Assert.Equal(DownloadOutcomeKind.BlockedBySafetyCheck, result.Kind);
        // The transport was never called, so the check ran before any transfer.
        Assert.Equal(0, transport.CallCount);
    }

    [Fact]
    public async Task SignedManifest_ParsedAndVerified()
    {
        var json = Manifest(Entry(Payload));
        var parsed = ReleaseManifestParser.Parse(json);
        Assert.True(parsed.Ok, parsed.Error);
        Assert.Equal("CAT-13", parsed.Envelope!.Manifest!.Entries!.Single()!.EntryId);

        var file = WriteFile(Payload);
        // The verifier finds the manifest through Source using the plan's revision, then checks
        // the file against the signed entry.
        var verdict = await Verifier(json).VerifyAsync(file, Plan(Sha256(Payload)), CancellationToken.None);

        Assert.Equal(IntegrityVerdictKind.Verified, verdict.Kind);
        Assert.True(verdict.Passed);
        Assert.Equal("测试发布者", verdict.PublisherName);
        Assert.Equal(Sha256(Payload), verdict.ActualSha256);
    }

    [Theory]
    [InlineData("unknown-key", IntegrityVerdictKind.SignatureUntrusted)]
    [InlineData("bad-signature", IntegrityVerdictKind.SignatureUntrusted)]
    [InlineData("wrong-hash", IntegrityVerdictKind.HashMismatch)]
    [InlineData("no-manifest", IntegrityVerdictKind.NotImplementedBlocked)]
    public async Task SignedManifest_Refusals(string scenario, IntegrityVerdictKind expected)
    {
        var other = Encoding.UTF8.GetBytes("not the installer");
        string? json = scenario switch
        {
            "wrong-hash" => Manifest(Entry(other)),
            "bad-signature" => Manifest(Entry(Payload)).Replace("2026-10-02", "2026-10-03"),
            "no-manifest" => null,
            _ => Manifest(Entry(Payload)),
        };
        // The only trusted key carries the id other-key while the manifest names test-key, even
        // though the public key bytes are identical.
        var store = scenario == "unknown-key"
            ? new PublisherTrustStore(new[] { Key("other-key") })
            : new PublisherTrustStore(new[] { Key("test-key") });
        var verifier = new ReleaseManifestIntegrityVerifier(new Source(json), store);

        var verdict = await verifier.VerifyAsync(WriteFile(Payload), Plan(Sha256(Payload)), CancellationToken.None);

        Assert.Equal(expected, verdict.Kind);
        Assert.False(verdict.Passed);
    }

    [Theory]
    [InlineData("\"sizeBytes\"", "\"sizeBytes\":1,\"extra\"")]
    [InlineData("\"keyId\"", "\"KeyId\"")]
    public void ManifestParser_RefusesUnknownAndMiscasedMembers(string from, string to)
    {
        var json = Manifest(Entry(Payload));
        // The unedited manifest parses, so the refusal comes from the edit alone.
        Assert.True(ReleaseManifestParser.Parse(json).Ok);

        var parsed = ReleaseManifestParser.Parse(json.Replace(from, to));

        Assert.False(parsed.Ok);
        Assert.Null(parsed.Envelope);
    }

    [Theory]
    [InlineData("")]
    [InlineData("a/b.exe")]
    [InlineData("..")]
    [InlineData("CON.exe")]
    [InlineData("setup.exe.")]
    [InlineData("set\u0001up.exe")]
    public void LeafName_Refused(string leaf) =>
        Assert.NotEqual(PathRejectionKind.None, PathSafety.InspectLeafName(leaf).Kind);

    [Theory]
    [InlineData("豆包")]
    [InlineData("Adobe Firefly")]
    [InlineData("a/../CON")]
    public void SafeLeafName_IsAsciiAndPassesInspection(string originalName)
    {
        var leaf = PathSafety.BuildSafeLeafName(originalName, "1.2.3", "x64", ".exe");

        Assert.Equal(PathRejectionKind.None, PathSafety.InspectLeafName(leaf).Kind);
        // The stem contains only ASCII letters, digits, dot, underscore and hyphen, followed by
        // -version-architecture and the extension.
        Assert.Matches("^[A-Za-z0-9._-]+-1\\.2\\.3-x64\\.exe$", leaf);
        Assert.True(PathSafety.IsInsideDirectory(_dir, Path.Combine(_dir, leaf)));
    }

    [Fact]
    public void SafeLeafName_ChineseNamesStayDistinct() =>
        Assert.NotEqual(PathSafety.BuildSafeLeafName("豆包", "1", "x64", ".exe"), PathSafety.BuildSafeLeafName("元宝", "1", "x64", ".exe"));

    [Fact]
    public void InsideDirectory_RejectsSiblingPrefixAndEscape()
    {
        // _dir + "2" shares the directory's string prefix but is a sibling folder. The directory
        // itself does not count as inside.
        Assert.False(PathSafety.IsInsideDirectory(_dir, _dir + "2" + Path.DirectorySeparatorChar + "x.exe"));
        Assert.False(PathSafety.IsInsideDirectory(_dir, Path.Combine(_dir, "..", "x.exe")));
        Assert.False(PathSafety.IsInsideDirectory(_dir, _dir));
    }

    [Theory]
    [InlineData("C:\\Users\\u\\Downloads\\..\\x.exe")]
    [InlineData("\\\\?\\C:\\Users\\u\\x.exe")]
    [InlineData("C:\\Users\\u\\NUL\\x.exe")]
    [InlineData("C:\\Users\\u\\x.exe:hidden")]
    public void DownloadPath_Refused(string path) =>
        Assert.NotEqual(PathRejectionKind.None, PathSafety.InspectDownloadPath(path).Kind);

    [Fact]
    public void DownloadPath_AcceptsDriveAndTempPaths()
    {
        Assert.Equal(PathRejectionKind.None, PathSafety.InspectDownloadPath("C:\\Users\\u\\Downloads\\x.exe").Kind);
        Assert.Equal(PathRejectionKind.None, PathSafety.InspectDownloadPath(Path.Combine(_dir, "x.exe")).Kind);
    }

    /// <summary>
    /// The plan's local name workbuddy-1.0.0-x64.exe differs from the manifest's file name. The
    /// last argument is the asset URL's scheme and host.
    /// </summary>
    private static DownloadPlan Plan(string sha256) => new(Revision, "CAT-13", "workbuddy", AssetUrl, "1.0.0", "x64",
        sha256, ManifestTrust, "workbuddy-1.0.0-x64.exe", "https://downloads.workbuddy.example");

    private DownloadCoordinator Coordinator(HttpMessageHandler handler, string manifest) =>
        new(RealFileOperations.Instance, new HttpDownloadTransport(handler), Verifier(manifest), new FixtureIdentityProvider());

    private ReleaseManifestIntegrityVerifier Verifier(string manifest) =>
        new(new Source(manifest), new PublisherTrustStore(new[] { Key("test-key") }));

    private PublisherKey Key(string keyId) =>
        new(keyId, "ECDSA_P256_SHA256", "测试发布者", Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()));

    private static EntryData Entry(byte[] bytes) => new("CAT-13", "workbuddy-setup.exe", "1.0.0", "x64", Sha256(bytes), bytes.LongLength);

    private string Manifest(EntryData entry)
    {
        var manifest = new ReleaseManifest
        {
            ManifestId = "RM-TEST-1",
            CatalogRevision = Revision,
            Publisher = "测试发布者",
            IssuedDate = "2026-10-02",
            Entries = new() { new ReleaseManifestEntry
            {
                EntryId = entry.EntryId, FileName = entry.FileName, Version = entry.Version,
                Architecture = entry.Architecture, Sha256 = entry.Sha256, SizeBytes = entry.SizeBytes,
            } },
        };
        // The signature covers the canonical payload for schema version 1, made with the same key
        // that Key exports.
        var signature = _key.SignData(ReleaseManifestCanonicalizer.BuildPayload(manifest, 1), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new SignedReleaseManifest
        {
            SchemaVersion = 1,
            Manifest = manifest,
            Signature = new ReleaseManifestSignature
            {
                KeyId = "test-key", Algorithm = "ECDSA_P256_SHA256", ValueBase64 = Convert.ToBase64String(signature),
            },
        });
    }

    private string WriteFile(byte[] bytes)
    {
        // The .part name mirrors an unfinished download file handed to the verifier.
        var path = Path.Combine(_dir, "downloaded.part");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static HttpResponseMessage Ok(byte[] bytes, Uri? finalUri = null)
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        response.Content.Headers.ContentLength = bytes.LongLength;
        // Setting RequestMessage here simulates a response that finally came from a different URL.
        if (finalUri is not null) response.RequestMessage = new HttpRequestMessage(HttpMethod.Get, finalUri);
        return response;
    }

    private sealed record EntryData(string EntryId, string FileName, string Version, string Architecture, string Sha256, long SizeBytes);

    private sealed class Source(string? json) : IReleaseManifestSource
    {
        public string? TryGetSignedManifest(string catalogRevision) => catalogRevision == Revision ? json : null;
    }

    private sealed class CancelOnBytes(CancellationTokenSource source) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value)
        {
            // Cancels on the first report with a non-zero byte count, so the transfer stops
            // partway through.
            if (value.BytesReceived > 0) source.Cancel();
        }
    }

    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            var response = respond(request);
            // Fills in the request only when the scripted response did not set one, which
            // preserves the source-changed URL.
            response.RequestMessage ??= request;
            return Task.FromResult(response);
        }
    }
}
