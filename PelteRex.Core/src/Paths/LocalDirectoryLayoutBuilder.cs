/*
 * Creates the app's local directory tree and works out whether secrets may be written there. First
 * it creates the root and every directory that `PelteRexPaths.Describe` lists. Then it asks the
 * sync detector about each directory that is not `Local`. A match on a `SecretBearing` directory
 * blocks secrets and gives the `BlockedSyncRedirection` verdict, while a match on a `Private`
 * directory only adds a note.
 */
using System.IO;

namespace PelteRex.Core.Paths;

public static class LocalDirectoryLayoutBuilder
{
    /// <summary>建立本机目录结构并返回核查结果。</summary>
    public static LocalDirectoryLayout EnsureCreated(PelteRexPaths paths, ICloudSyncDetector detector)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(detector);

        var notes = new List<string>();
        var blockedByCloud = new List<string>();

        // 本机自己的根先建出来：后续探测/摘要不必再区分"根不存在"的情形。
        Directory.CreateDirectory(paths.Root);

        // Every directory is created before any detection runs, so the detector is always asked
        // about paths that were just created.
        var directories = paths.Describe();
        foreach (LayoutDirectory directory in directories)
        {
            Directory.CreateDirectory(directory.Path);
        }

        foreach (LayoutDirectory directory in directories)
        {
            // Logs, diagnostics and downloads are `Local` in `Describe`, so they are never checked
            // and leave no note even inside a sync root.
            if (directory.PathClass == PathClass.Local)
            {
                continue;
            }

            // A true result that comes with a null match is treated the same as no match.
            if (detector.IsInsideSyncRoot(directory.Path, out SyncRootInfo? matched) && matched is not null)
            {
                string message = $"{directory.Name}（{PelteRexPaths.DescribeClass(directory.PathClass)}）位于同步根 {matched.Source}：{matched.Path}";
                if (directory.PathClass == PathClass.SecretBearing)
                {
                    blockedByCloud.Add(message);
                }
                else
                {
                    notes.Add(message);
                }
            }
        }

        // One secret-bearing match is enough to block; `Private` matches never change the verdict.
        LayoutVerdict verdict = blockedByCloud.Count > 0 ? LayoutVerdict.BlockedSyncRedirection : LayoutVerdict.Ready;
        if (blockedByCloud.Count > 0)
        {
            notes.AddRange(blockedByCloud);
            notes.Add("已阻止将恢复副本、暂存与秘密材料写入上述同步目录；需改到本机非同步私有目录后再写秘密。");
        }

        // These two lines are inserted last so they come first. With the nine directories from
        // `Describe`, the second line reports 9.
        notes.Insert(0, "本机根目录：" + paths.Root);
        notes.Insert(1, $"已建立目录 {directories.Count} 个。");

        return new LocalDirectoryLayout(paths.Root, directories, verdict, notes, detector.KnownSyncRoots());
    }
}
