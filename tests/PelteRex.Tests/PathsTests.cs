/*
 * Checks path resolution and local layout creation under a throwaway temp root. Resolve turns a
 * home override into named directories. EnsureCreated builds them and decides, using a cloud-sync
 * detector, whether secrets may be kept there. The physical path guard refuses links and paths
 * outside a root. Each instance picks a unique folder, and Dispose removes it only if a test
 * created it.
 */
using PelteRex.Core.Paths;
using Xunit;

namespace PelteRex.Tests;

public sealed class PathsTests : IDisposable
{
    /// <summary>
    /// Only the name is chosen here; the folder is made later by EnsureCreated or by the guard
    /// test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-paths-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void ResolveWithHomeOverrideAndEnsureCreatedBuildTheLocalLayout()
    {
        var paths = PelteRexPaths.Resolve(_root);

        var layout = LocalDirectoryLayoutBuilder.EnsureCreated(paths, NoCloudSyncDetector.Instance);

        Assert.Equal(Path.GetFullPath(_root), layout.Root);
        Assert.Equal(LayoutVerdict.Ready, layout.Verdict);
        Assert.True(layout.SecretsAllowed);
        // There are nine directories, each a direct child of the root, and Notes[1] repeats that
        // count.
        Assert.Equal(9, layout.Directories.Count);
        Assert.All(layout.Directories, directory =>
        {
            Assert.Equal(layout.Root, Path.GetDirectoryName(directory.Path));
            Assert.True(Directory.Exists(directory.Path));
        });
        Assert.Equal("已建立目录 9 个。", layout.Notes[1]);
    }

    [Theory]
    [InlineData("backups", LayoutVerdict.BlockedSyncRedirection, true)]
    [InlineData("settings", LayoutVerdict.Ready, true)]
    [InlineData("logs", LayoutVerdict.Ready, false)]
    public void OnlySecretBearingDirectoriesInASyncRootBlockSecrets(string syncedName, LayoutVerdict verdict, bool named)
    {
        var paths = PelteRexPaths.Resolve(_root);
        // The fake detector below treats exactly this one directory path as synced.
        var synced = paths.Describe().Single(directory => directory.Name == syncedName).Path;

        var layout = LocalDirectoryLayoutBuilder.EnsureCreated(paths, new OneSyncedPath(synced));

        // Only the backups row blocks secrets; settings is still named in the notes but stays
        // Ready, and logs is neither named nor blocking.
        Assert.Equal(verdict, layout.Verdict);
        Assert.Equal(named, layout.Notes.Any(note => note.Contains(synced, StringComparison.Ordinal)));
        Assert.Single(layout.SyncRoots);
    }

    [Fact]
    public void PathGuardRefusesLinksAndPathsOutsideTheExpectedRoot()
    {
        var inside = Path.Combine(_root, "data", "a.json");
        var sibling = Path.Combine(_root, "data2", "a.json");
        var link = Path.Combine(_root, "data", "link");
        Directory.CreateDirectory(Path.Combine(_root, "data"));
        Directory.CreateDirectory(Path.Combine(_root, "elsewhere"));
        Directory.CreateSymbolicLink(link, Path.Combine(_root, "elsewhere"));
        IPhysicalPathGuard guard = ReparseAwarePathGuard.Instance;

        Assert.True(guard.Inspect(inside, Path.Combine(_root, "data")).Ok);
        // data2 shares the text prefix of data but is a sibling folder, so the guard must compare
        // whole path segments.
        Assert.False(guard.Inspect(sibling, Path.Combine(_root, "data")).Ok);
        // With no expected root given, the path still fails because it passes through the link,
        // and the link is the only reparse point reported.
        var linked = guard.Inspect(Path.Combine(link, "a.json"));
        Assert.False(linked.Ok);
        Assert.Equal([link], linked.ReparsePoints);
    }

    private sealed class OneSyncedPath(string path) : ICloudSyncDetector
    {
        private readonly SyncRootInfo _root = new(path, "OneDrive");

        public IReadOnlyList<SyncRootInfo> KnownSyncRoots() => [_root];

        public bool IsInsideSyncRoot(string candidate, out SyncRootInfo? matched)
        {
            // Only an exact ordinal match counts, so paths under the synced folder are not
            // detected.
            matched = string.Equals(candidate, path, StringComparison.Ordinal) ? _root : null;
            return matched is not null;
        }
    }
}
