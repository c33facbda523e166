/*
 * Tests the desktop bundle preparer against a small temporary source tree holding a main package,
 * a dependency in a subfolder and a license file. One test expects a successful preparation to
 * copy every file into a new staging folder without installing anything. The other feeds in
 * requests with one fault each and expects a specific refusal code, no plan, and no leftover
 * staging.preparing-* directory. Each test instance builds its own temp root in the constructor
 * and deletes it in Dispose. Request and Spec read each file's size and lowercase SHA-256 from
 * disk, so any later change to a source file makes its declaration stale.
 */
using System.Security.Cryptography;
using PelteRex.Core.Distribution.DesktopBundle;
using Xunit;

namespace PelteRex.Tests;

public sealed class DesktopBundleTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own root
    /// and parallel runs do not share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-bundle-" + Guid.NewGuid().ToString("N"));
    private readonly string _source;

    public DesktopBundleTests()
    {
        _source = Path.Combine(_root, "source");
        Directory.CreateDirectory(Path.Combine(_source, "deps"));
        File.WriteAllBytes(Path.Combine(_source, "app.msix"), [1, 2, 3, 4]);
        // The dependency sits under deps/ while the other two files sit at the top level, so the
        // request covers both a flat and a nested relative path.
        File.WriteAllBytes(Path.Combine(_source, "deps", "runtime.appx"), [5, 6]);
        File.WriteAllBytes(Path.Combine(_source, "license.xml"), "<license/>"u8.ToArray());
    }

    /// <summary>
    /// A recursive delete removes source and staging together after each test, whether it passed or
    /// failed.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void BundleIsPreparedIntoIsolatedStagingWithoutInstalling()
    {
        var request = Request();
        var result = new DesktopBundlePreparer().Prepare(request);

        // The Chinese message is the assertion text, so an unexpected refusal shows its reason in
        // the test output.
        Assert.True(result.Ok, result.ChineseMessage);
        var plan = result.Plan!;
        Assert.Equal(DesktopBundlePlanState.PreparedOfflineAwaitingExplicitInstallationConfirmation, plan.State);
        Assert.False(plan.InstallationExecuted);
        Assert.True(plan.RequiresExplicitInstallationConfirmation);
        // Every staged file must match its source byte for byte.
        foreach (var file in plan.Files)
            Assert.Equal(File.ReadAllBytes(file.SourcePath), File.ReadAllBytes(file.StagedPath!));
        // Staging is flat: runtime.appx from deps/ lands beside the other two files under its
        // FileName. Sorting makes the check independent of enumeration order.
        Assert.Equal(["app.msix", "license.xml", "runtime.appx"],
            Directory.GetFiles(request.IsolatedStagingDirectory).Select(Path.GetFileName).Order());
        // Only source and staging may remain under the root, so no temporary preparation directory
        // or other output survived.
        Assert.Equal(["source", "staging"], Directory.GetDirectories(_root).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Each row pairs one fault, injected into an otherwise valid request, with the refusal code
    /// the preparer must return.
    /// </summary>
    [Theory]
    [InlineData("staging-exists", "STAGING_EXISTS")]
    [InlineData("staging-in-source", "STAGING_OVERLAPS_SOURCE")]
    [InlineData("arm64", "OUTSIDE_SUPPORTED_SCOPE")]
    [InlineData("changed-source", "SOURCE_MISMATCH")]
    [InlineData("escaping-source", "BAD_SOURCE_PATH")]
    [InlineData("duplicate-name", "DUPLICATE_MEMBER")]
    [InlineData("no-main", "MAIN_PACKAGE_COUNT")]
    [InlineData("installer", "ONLINE_INSTALLER_NOT_ALLOWED")]
    public void PreparationRefusesAndWritesNothing(string fault, string code)
    {
        var request = Request();
        var files = request.Files.ToList();
        switch (fault)
        {
            case "staging-exists": Directory.CreateDirectory(request.IsolatedStagingDirectory); break;
            // Puts the staging folder inside the source tree.
            case "staging-in-source": request = request with { IsolatedStagingDirectory = Path.Combine(_source, "staging") }; break;
            case "arm64": request = request with { Architecture = DesktopBundleArchitecture.Arm64 }; break;
            // Rewrites app.msix after Request() recorded its digest. The length is still 4 bytes,
            // but the content no longer matches the declared hash.
            case "changed-source": File.WriteAllBytes(Path.Combine(_source, "app.msix"), [9, 9, 9, 9]); break;
            // The relative path climbs one level above the source root.
            case "escaping-source": files[0] = files[0] with { SourceRelativePath = "../app.msix" }; break;
            // Appends a second copy of the dependency spec, so two members share the name
            // runtime.appx.
            case "duplicate-name": files.Add(files[1]); break;
            // Removes app.msix, the only MainPackage entry, which leaves zero main packages.
            case "no-main": files.RemoveAt(0); break;
            // Renames the license entry to setup.exe. No such file exists in the source, yet the
            // expected code is the installer refusal rather than a source error.
            case "installer": files[1] = files[1] with { FileName = "setup.exe", SourceRelativePath = "setup.exe" }; break;
        }
        // Files is reassigned in every case, so each fault reaches the preparer the same way.
        request = request with { Files = files };

        var result = new DesktopBundlePreparer().Prepare(request);
        Assert.False(result.Ok);
        Assert.Equal(code, result.Code);
        Assert.Null(result.Plan);
        Assert.Empty(Directory.GetDirectories(_root, "staging.preparing-*"));
    }

    /// <summary>
    /// The valid baseline is Windows x64 with one x64 main package and two architecture-neutral
    /// members.
    /// </summary>
    private DesktopBundlePreparationRequest Request() => new(
        _source, Path.Combine(_root, "staging"), DesktopBundlePlatform.Windows, DesktopBundleArchitecture.X64,
        [
            Spec("app.msix", "app.msix", DesktopBundleFileRole.MainPackage, DesktopBundleArchitecture.X64),
            Spec("runtime.appx", "deps/runtime.appx", DesktopBundleFileRole.Dependency, DesktopBundleArchitecture.Neutral),
            Spec("license.xml", "license.xml", DesktopBundleFileRole.License, DesktopBundleArchitecture.Neutral),
        ]);

    /// <summary>
    /// Reads the file when called, so the size and hash reflect the source as it is when Request()
    /// runs.
    /// </summary>
    private DesktopBundleFileSpec Spec(string name, string relative, DesktopBundleFileRole role, DesktopBundleArchitecture architecture)
    {
        var bytes = File.ReadAllBytes(Path.Combine(_source, relative));
        return new(name, relative, role, DesktopBundlePlatform.Windows, architecture, bytes.Length,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }
}
