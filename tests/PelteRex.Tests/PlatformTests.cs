/*
 * Checks the Windows platform layer against a real temp folder and small hand-written
 * implementations of its interfaces. The areas covered are the path guards, the sync-root
 * detector, and the authorization media probe, which joins a JSON document read from disk, a
 * removable-device identity and a clock. It also covers registry-based installed-app discovery,
 * the installer opener and download-volume planning. The fixed device, clock, registry, verifier
 * and launcher at the bottom let each refusal be reached on any OS. A few asserts branch on
 * OperatingSystem.IsWindows where results depend on the platform.
 */
using System.Security.Cryptography;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Platform.Windows;
using PelteRex.Platform.Windows.Desktop;
using PelteRex.Platform.Windows.Media;
using Xunit;

namespace PelteRex.Tests;

public sealed class PlatformTests : IDisposable
{
    /// <summary>
    /// The root is created up front, so Dispose deletes it without checking that it exists.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelterex-platform-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void PathGuards_RefuseAPathThroughASymbolicLink()
    {
        var real = Directory.CreateDirectory(Path.Combine(_root, "real")).FullName;
        File.WriteAllText(Path.Combine(real, "a.txt"), "x");
        var link = Path.Combine(_root, "link");
        // The link points at real, so link/a.txt reaches the same file by a second route.
        Directory.CreateSymbolicLink(link, real);

        // The current-user scope check is off in every call here, so only the root and any link
        // are judged.
        var direct = WindowsPathGuard.Inspect(Path.Combine(real, "a.txt"), _root, requireCurrentUserScope: false);
        var linked = WindowsPathGuard.Inspect(Path.Combine(link, "a.txt"), _root, requireCurrentUserScope: false);
        var physical = WindowsPhysicalPathGuard.Instance.Inspect(Path.Combine(link, "a.txt"), _root);
        var outside = WindowsPathGuard.Inspect(Path.Combine(real, "a.txt"), Path.Combine(_root, "link-free"), requireCurrentUserScope: false);
        Directory.CreateDirectory(Path.Combine(_root, "link-free"));
        var escaped = WindowsPathGuard.Inspect(Path.Combine(real, "a.txt"), Path.Combine(_root, "link-free"), requireCurrentUserScope: false);

        Assert.True(direct.Ok);
        Assert.False(linked.Ok);
        // Both guards must name the link itself as the reparse point they met.
        Assert.Contains(link, linked.ReparsePoints);
        Assert.False(physical.Ok);
        Assert.Contains(link, physical.ReparsePoints);
        // Leaving the root is refused whether or not the root exists yet.
        Assert.False(outside.Ok);
        Assert.False(escaped.Ok);
    }

    [Fact]
    public void CloudSyncDetector_ListsEnvironmentRootsAndAnswersWithoutThrowing()
    {
        var oneDrive = Directory.CreateDirectory(Path.Combine(_root, "OneDrive")).FullName;
        var previous = Environment.GetEnvironmentVariable("OneDrive");
        // The variable is process-wide, so the finally block restores the earlier value; a null
        // previous value removes it again.
        Environment.SetEnvironmentVariable("OneDrive", oneDrive);
        try
        {
            var detector = new WindowsCloudSyncDetector();

            Assert.Contains(detector.KnownSyncRoots(), root => root.Path == oneDrive && root.Source == "OneDrive");
            Assert.True(detector.IsInsideSyncRoot(Path.Combine(oneDrive, "PelteRex", "backups"), out var matched));
            Assert.Equal(oneDrive, matched!.Path);
            // A folder whose name only extends the root's text is outside it, and empty or
            // NUL-containing input returns false with a null match instead of throwing.
            Assert.False(detector.IsInsideSyncRoot(oneDrive + "2", out _));
            Assert.False(detector.IsInsideSyncRoot("", out _));
            Assert.False(detector.IsInsideSyncRoot("bad\0path", out var none));
            Assert.Null(none);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OneDrive", previous);
        }
    }

    [Fact]
    public async Task MediaProbe_ProductionDefaultWithoutAnchorNeverConfirms()
    {
        // Passing default leaves the probe with no trust anchor; with no document beside the
        // executable, both codes appear and the gate refuses new actions.
        var probe = WindowsAuthorizationMediaProbe.CreateProductionDefault(Path.Combine(_root, "PelteRex.exe"), default, "PelteRex.Windows");

        var result = await probe.ProbeAsync();

        Assert.False(result.IsAuthorizedMedia);
        Assert.False(RestrictedActionGate.DecideForNewActions(result).Allowed);
        Assert.Contains("NO_TRUST_ANCHOR", result.Evidence);
        Assert.Contains("AUTH_DOCUMENT_MISSING", result.Evidence);
        if (!OperatingSystem.IsWindows()) Assert.Contains("DEVICE_QUERY_UNSUPPORTED_PLATFORM", result.Evidence);
    }

    /// <summary>
    /// Each row breaks one fact and names the evidence code and outcome it must give; only the
    /// absent device yields Absent, and every other row expects Ambiguous.
    /// </summary>
    public static TheoryData<string, string, MediaIdentityOutcome> Refusals => new()
    {
        { "no-anchor", "NO_TRUST_ANCHOR", MediaIdentityOutcome.Ambiguous },
        { "missing", "AUTH_DOCUMENT_MISSING", MediaIdentityOutcome.Ambiguous },
        { "malformed", "AUTH_DOCUMENT_READ_FAILED", MediaIdentityOutcome.Ambiguous },
        { "expired", "AUTH_EXPIRED", MediaIdentityOutcome.Ambiguous },
        { "foreign", "AUTH_PRODUCT_MISMATCH", MediaIdentityOutcome.Ambiguous },
        { "unknown-device", "DEVICE_QUERY_FAILED", MediaIdentityOutcome.Ambiguous },
        { "absent-device", "DEVICE_ABSENT", MediaIdentityOutcome.Absent },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task MediaProbe_RefusesEachUnconfirmedFact(string fact, string code, MediaIdentityOutcome outcome)
    {
        var now = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);
        var serial = "USB-SERIAL-1";
        // By default the document fits the product: issued 30 days before now, expiring 30 days
        // after, bound to the lowercase hex SHA-256 of the UTF-8 serial. The foreign row swaps the
        // product, and the expired row moves expiry to one day before now.
        var document = new WindowsAuthorizationDocument(1, fact == "foreign" ? "Other.Product" : "PelteRex.Windows",
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(serial))).ToLowerInvariant(),
            "PelteRex.exe", now.AddDays(-30), fact == "expired" ? now.AddDays(-1) : now.AddDays(30), "AA==");
        var authorization = Directory.CreateDirectory(Path.Combine(_root, "authorization")).FullName;
        // The malformed row writes cut-off JSON, the missing row writes nothing, and every other
        // row writes the serialized document.
        if (fact == "malformed") File.WriteAllText(Path.Combine(authorization, "pelterex.authorization.json"), "{ \"Version\": ");
        else if (fact != "missing") File.WriteAllText(Path.Combine(authorization, "pelterex.authorization.json"), System.Text.Json.JsonSerializer.Serialize(document));
        // Unknown and absent devices carry their own codes; otherwise the device is present with
        // the serial the document hashes.
        var device = fact switch
        {
            "unknown-device" => new WindowsRemovableDeviceIdentity(WindowsDeviceIdentityStatus.Unknown, null, false, false, false, "", "DEVICE_QUERY_FAILED"),
            "absent-device" => new WindowsRemovableDeviceIdentity(WindowsDeviceIdentityStatus.Absent, null, false, false, false, "PelteRex.exe", "DEVICE_ABSENT"),
            _ => new WindowsRemovableDeviceIdentity(WindowsDeviceIdentityStatus.Present, serial, true, true, false, "PelteRex.exe", "DEVICE_PRESENT"),
        };
        // The no-anchor row needs no setup of its own, because every probe here is built with the
        // default anchor.
        var probe = new WindowsAuthorizationMediaProbe(Path.Combine(_root, "PelteRex.exe"), new FileWindowsAuthorizationDocumentSource(), new FixedDevice(device), new FixedClock(now), default, "PelteRex.Windows");

        var result = await probe.ProbeAsync();

        Assert.Equal(outcome, result.Outcome);
        Assert.Contains(code, result.Evidence);
        // Whatever the outcome, ObservedDate is the fixed clock's day in year-month-day form.
        Assert.Equal("2026-12-13", result.ObservedDate);
    }

    [Fact]
    public async Task MediaProbe_FailingSourceGivesAmbiguousInsteadOfThrowing()
    {
        // The device reader throws and the token is already cancelled; the probe still has to
        // return a result.
        var probe = new WindowsAuthorizationMediaProbe(_root, new FileWindowsAuthorizationDocumentSource(), new ThrowingDevice(), new FixedClock(DateTimeOffset.UtcNow), default, "PelteRex.Windows");

        var result = await probe.ProbeAsync(new CancellationToken(canceled: true));

        Assert.Equal(MediaIdentityOutcome.Ambiguous, result.Outcome);
    }

    /// <summary>
    /// Empty, drive-relative and parent-escaping paths each raise ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("C:a.json")]
    [InlineData("../a.json")]
    public void AuthorizationDocumentPath_RejectsPathsLeavingTheApplicationFolder(string path) =>
        Assert.Throws<ArgumentException>(() => WindowsAuthorizationDocumentCodec.NormalizeRelativePath(path));

    [Fact]
    public void AuthorizationDocumentPath_IsStoredWithForwardSlashes() =>
        Assert.Equal("authorization/a.json", WindowsAuthorizationDocumentCodec.NormalizeRelativePath("authorization\\a.json"));

    [Fact]
    public void UninstallReaderAndDiscovery_ReportAnUnreadableRegistryAsIncomplete()
    {
        var entry = new WindowsUninstallEntry("HKCU", "Registry64", "k", "App", "Maker", "1.0", _root);
        var query = new InstalledApplicationQuery("App", "Maker", "app.exe");

        // Any read error in the snapshot marks the read as incomplete. Even with a matching entry,
        // the status is then Unknown with REGISTRY_READ_INCOMPLETE. Only an error-free empty
        // snapshot gives NO_EXACT_MATCH.
        var withMatch = new WindowsInstalledApplicationDiscovery(new FixedRegistry(new([entry], ["HKLM/Registry64: IOException"]))).Discover(query);
        var withoutMatch = new WindowsInstalledApplicationDiscovery(new FixedRegistry(new([], ["HKLM/Registry64: IOException"]))).Discover(query);
        var complete = new WindowsInstalledApplicationDiscovery(new FixedRegistry(new([], []))).Discover(query);

        Assert.Equal(("REGISTRY_READ_INCOMPLETE", InstalledApplicationStatus.Unknown), (withMatch.ReasonCode, withMatch.Status));
        Assert.Equal("REGISTRY_READ_INCOMPLETE", withoutMatch.ReasonCode);
        Assert.Equal("NO_EXACT_MATCH", complete.ReasonCode);
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the real reader reports three read errors, so default discovery is
            // always incomplete there.
            Assert.Equal(3, new WindowsUninstallRegistryReader().ReadInstalledApplications().ReadErrors.Count);
            Assert.Equal("REGISTRY_READ_INCOMPLETE", new WindowsInstalledApplicationDiscovery().Discover(query).ReasonCode);
        }
    }

    [Fact]
    public void InstalledAppDiscovery_FindsOnlyOneExplicitUnlinkedExecutable()
    {
        var install = Directory.CreateDirectory(Path.Combine(_root, "App")).FullName;
        File.WriteAllText(Path.Combine(install, "app.exe"), "x");
        var entry = new WindowsUninstallEntry("HKCU", "Registry64", "k", "App", "Maker", "1.0", install);
        // The query's name and publisher differ in case from the entry and still match; the
        // downloaded version 2.0 is carried into the result.
        var query = new InstalledApplicationQuery("app", "maker", "app.exe", "2.0");

        var found = new WindowsInstalledApplicationDiscovery(new FixedRegistry(new([entry], []))).Discover(query);
        // The same entry seen in both registry views counts as two matches, so the result is
        // Ambiguous rather than either one.
        var twice = new WindowsInstalledApplicationDiscovery(new FixedRegistry(new([entry, entry with { View = "Registry32" }], []))).Discover(query);
        // A relative executable path that climbs out of the install folder makes the query itself
        // invalid.
        var escaping = new WindowsInstalledApplicationDiscovery(new FixedRegistry(new([entry], []))).Discover(query with { ExecutableRelativePath = "../app.exe" });

        Assert.Equal((InstalledApplicationStatus.Found, Path.Combine(install, "app.exe"), "1.0", "2.0"), (found.Status, found.ExecutablePath, found.InstalledVersion, found.DownloadedVersion));
        Assert.Equal(InstalledApplicationStatus.Ambiguous, twice.Status);
        Assert.Equal("INVALID_QUERY", escaping.ReasonCode);
    }

    [Theory]
    [InlineData(false, true, "setup.exe", true, "NO_USER_CONFIRMATION")]
    [InlineData(true, false, "setup.exe", true, "MEDIA_NOT_AUTHORIZED")]
    [InlineData(true, true, "setup.exe", false, "INVALID_BINDING")]
    [InlineData(true, true, "setup.zip", true, "UNSUPPORTED_FORMAT")]
    [InlineData(true, true, "setup.exe", true, null)]
    public void InstallerOpenService_RefusesAnUnverifiedFile(bool confirmed, bool media, string name, bool goodHash, string? code)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, "installer");
        // The binding is the lowercase hex SHA-256 of the file as written; abc never matches it.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        var launcher = new RecordingLauncher();
        var service = new WindowsInstallerOpenService(new UntrustedVerifier(), launcher);

        // The 9 equals the byte length of the content installer, so the rows differ only in the
        // fields each one breaks.
        var result = service.Open(new InstallerOpenRequest(path, 9, goodHash ? sha : "abc", "Maker", confirmed, media, _root));

        Assert.False(result.Opened);
        // The launcher must never be called, so every refusal happens before a launch.
        Assert.Equal(0, launcher.Calls);
        // Past the early checks the refusal is the publisher on Windows and the non-drive path elsewhere.
        Assert.Equal(code ?? (OperatingSystem.IsWindows() ? "PUBLISHER_NOT_TRUSTED" : "NOT_LOCAL_PHYSICAL_PATH"), result.ReasonCode);
    }

    [Fact]
    public void DownloadLocationProvider_PlansFromGivenVolumes()
    {
        // Every volume reports the temp folder's drive root, so only its kind, system flag and
        // free space vary.
        var root = Path.GetPathRoot(Path.GetTempPath())!;
        const long GiB = 1024L * 1024 * 1024;
        DownloadVolumeSnapshot Volume(DownloadVolumeKind kind, bool system, long free) => new(root, kind, system, free);

        // With 1 GiB requested, 30 GiB free on a non-system fixed volume is chosen automatically,
        // while 10 GiB asks the user.
        var planned = new WindowsDownloadLocationProvider(() => [Volume(DownloadVolumeKind.FixedLocal, false, 30 * GiB)]).Plan(GiB);
        var small = new WindowsDownloadLocationProvider(() => [Volume(DownloadVolumeKind.FixedLocal, false, 10 * GiB)]).Plan(GiB);
        // A system fixed volume plus a removable one leave no automatic choice.
        var systemOnly = new WindowsDownloadLocationProvider(() => [Volume(DownloadVolumeKind.FixedLocal, true, 90 * GiB), Volume(DownloadVolumeKind.Removable, false, 90 * GiB)]).Plan(GiB);
        // An explicit folder on a fixed local volume is accepted even with 1 GiB free, while on a
        // removable volume it gives NOT_FIXED_LOCAL.
        var fixedFolder = new WindowsDownloadLocationProvider(() => [Volume(DownloadVolumeKind.FixedLocal, false, GiB)]).ValidateExplicitFolder(_root);
        var removableFolder = new WindowsDownloadLocationProvider(() => [Volume(DownloadVolumeKind.Removable, false, GiB)]).ValidateExplicitFolder(_root);

        Assert.False(planned.RequiresUserSelection);
        Assert.Equal(DownloadLocationPolicy.NormalizeRoot(root), planned.SelectedRoot);
        Assert.True(small.RequiresUserSelection);
        Assert.Equal("EXPLICIT_SELECTION_REQUIRED", systemOnly.ReasonCode);
        Assert.True(fixedFolder.Accepted);
        Assert.Equal("NOT_FIXED_LOCAL", removableFolder.ReasonCode);
    }

    private sealed class FixedDevice(WindowsRemovableDeviceIdentity identity) : IWindowsRemovableDeviceIdentityReader
    {
        /// <summary>
        /// Returns the same identity for any application path and ignores cancellation.
        /// </summary>
        public ValueTask<WindowsRemovableDeviceIdentity> ReadForApplicationAsync(string applicationPath, CancellationToken cancellationToken) => ValueTask.FromResult(identity);
    }

    private sealed class ThrowingDevice : IWindowsRemovableDeviceIdentityReader
    {
        public ValueTask<WindowsRemovableDeviceIdentity> ReadForApplicationAsync(string applicationPath, CancellationToken cancellationToken) => throw new IOException("device gone");
    }

    private sealed class FixedClock(DateTimeOffset now) : IWindowsAuthorizationClock
    {
        public DateTimeOffset UtcNow => now;
    }

    private sealed class FixedRegistry(WindowsUninstallSnapshot snapshot) : IWindowsUninstallRegistry
    {
        public WindowsUninstallSnapshot ReadInstalledApplications() => snapshot;
    }

    private sealed class UntrustedVerifier : IWindowsFileTrustVerifier
    {
        /// <summary>
        /// Every file reads as an invalid or untrusted signature, so on Windows a request that
        /// passes every earlier check ends at PUBLISHER_NOT_TRUSTED.
        /// </summary>
        public InstallerTrustResult VerifyPublisher(string path, string expectedPublisher) => new(InstallerTrustStatus.InvalidOrUntrustedSignature, null, "未签名");
    }

    private sealed class RecordingLauncher : IWindowsProcessLauncher
    {
        public int Calls { get; private set; }
        /// <summary>
        /// Counts calls and reports success, so any call would show up in Calls.
        /// </summary>
        public ProcessOpenResult OpenExactPath(string path) { Calls++; return new ProcessOpenResult(true, "opened"); }
    }
}
