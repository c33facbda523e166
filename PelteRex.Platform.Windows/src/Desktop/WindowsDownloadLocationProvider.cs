/*
 * Collects a snapshot of each Windows drive (normalized root, mapped kind, whether it holds the
 * system folder, free space, readiness, reparse flag) and passes it to DownloadLocationPolicy,
 * either to pick a download location automatically or to vet a folder the user chose. The volume
 * reader is an injected delegate, so tests can supply fixed snapshots, while the default
 * constructor reads live drives. An explicit folder goes through ordered checks: not blank, no
 * network or device prefix, resolvable to a full path, a recognizable root, a matching ready fixed
 * volume, and no reparse point between the folder and its root. Each rejection returns a reason
 * code with a Chinese message.
 */
using System.IO;
using PelteRex.Core.Paths;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>Reads local Windows volumes for download planning; explicit folders must be on a ready fixed local disk.</summary>
public sealed class WindowsDownloadLocationProvider : IDownloadLocationProvider
{
    /// <summary>
    /// Invoked on every Plan and ValidateExplicitFolder call, so each decision reflects drive state
    /// at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<DownloadVolumeSnapshot>> _readVolumes;
    private readonly long _minimumAvailableBytes;

    public WindowsDownloadLocationProvider(long minimumAvailableBytes = DownloadLocationPolicy.DefaultMinimumAvailableBytes)
        : this(ReadCurrentVolumes, minimumAvailableBytes)
    {
    }

    public WindowsDownloadLocationProvider(Func<IReadOnlyList<DownloadVolumeSnapshot>> readVolumes, long minimumAvailableBytes = DownloadLocationPolicy.DefaultMinimumAvailableBytes)
    {
        _readVolumes = readVolumes ?? throw new ArgumentNullException(nameof(readVolumes));
        _minimumAvailableBytes = minimumAvailableBytes;
    }

    public DownloadLocationDecision Plan(long estimatedPackageBytes)
    {
        return DownloadLocationPolicy.Select(_readVolumes(), estimatedPackageBytes, _minimumAvailableBytes, DownloadLocationPolicy.PreferredRoot);
    }

    public ExplicitDownloadFolderDecision ValidateExplicitFolder(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return Reject("EMPTY_PATH", "没有选择保存文件夹。");
        }
        // Network and device-namespace forms are rejected as raw text before GetFullPath resolves
        // them.
        if (candidate.StartsWith("\\\\", StringComparison.Ordinal) ||
            candidate.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            candidate.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return Reject("NON_LOCAL_PATH", "请选择本机固定磁盘中的文件夹，不能使用网络或设备路径。");
        }

        string fullPath;
        try { fullPath = Path.GetFullPath(candidate); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Reject("INVALID_PATH", "所选路径不是有效的本机绝对路径。");
        }

        var root = DownloadLocationPolicy.NormalizeRoot(fullPath);
        if (root is null)
        {
            return Reject("INVALID_ROOT", "所选路径没有可信的本机盘符根目录。");
        }

        // Snapshot roots are normalized again so that readers supplying raw drive names still
        // match, and the case-insensitive comparison lets "c:\" match "C:\".
        DownloadVolumeSnapshot? volume = _readVolumes().FirstOrDefault(item =>
            string.Equals(DownloadLocationPolicy.NormalizeRoot(item.RootPath), root, StringComparison.OrdinalIgnoreCase));

        // Rejects a missing volume, an unready drive, and every kind other than fixed local,
        // including removable, network, optical, RAM and unknown.
        if (volume is null || !volume.IsReady || volume.Kind != DownloadVolumeKind.FixedLocal)
        {
            return Reject("NOT_FIXED_LOCAL", "请选择已就绪的本机固定磁盘；网络盘、U盘和光盘不能作为下载目录。");
        }
        // The volume root flag is checked first; the walk then covers only the existing part of
        // the chosen path.
        if (volume.RootIsReparsePoint || ExistingPathContainsReparsePoint(fullPath, root))
        {
            return Reject("REPARSE_POINT", "所选路径经过重解析点，无法确认真实落盘位置。");
        }
        return new ExplicitDownloadFolderDecision(
            true,
            Path.TrimEndingDirectorySeparator(fullPath),
            "EXPLICIT_FOLDER_ACCEPTED",
            "已明确选择保存位置：" + Path.TrimEndingDirectorySeparator(fullPath));
    }

    private static IReadOnlyList<DownloadVolumeSnapshot> ReadCurrentVolumes()
    {
        var windowsRoot = DownloadLocationPolicy.NormalizeRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        var volumes = new List<DownloadVolumeSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Falls back to the raw drive name when normalization fails, so the drive still
            // appears in the list.
            var root = DownloadLocationPolicy.NormalizeRoot(drive.Name) ?? drive.Name;
            bool ready = false;
            long available = 0;
            try
            {
                // Reading IsReady or AvailableFreeSpace can throw. If it does, the drive is
                // recorded as not ready, and free space stays at zero.
                ready = drive.IsReady;
                if (ready) available = drive.AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ready = false;
            }

            volumes.Add(new DownloadVolumeSnapshot(
                root,
                Map(drive.DriveType),
                string.Equals(root, windowsRoot, StringComparison.OrdinalIgnoreCase),
                available,
                ready,
                HasReparseAttribute(root)));
        }

        return volumes;
    }

    /// <summary>
    /// Walks from the full path up through its parents, testing only parts that exist on disk. For
    /// C:\A\B where B is not yet created, B is skipped, A is tested, then C:\ is tested and the
    /// loop stops on matching the root.
    /// </summary>
    private static bool ExistingPathContainsReparsePoint(string fullPath, string root)
    {
        var current = Path.TrimEndingDirectorySeparator(fullPath);
        var rootPath = Path.TrimEndingDirectorySeparator(root);
        while (current.Length >= rootPath.Length)
        {
            if ((File.Exists(current) || Directory.Exists(current)) && HasReparseAttribute(current))
            {
                return true;
            }
            if (string.Equals(current, rootPath, StringComparison.OrdinalIgnoreCase)) break;
            var parent = Path.GetDirectoryName(current);
            // Stops when no parent is left or the parent equals the current path, so the loop
            // cannot spin at a root.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
            current = parent;
        }
        return false;
    }

    private static bool HasReparseAttribute(string path)
    {
        // Any failure to read attributes counts as a reparse point, so a path whose attributes
        // cannot be read is rejected.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return true; }
    }

    private static DownloadVolumeKind Map(DriveType type)
    {
        return type switch
        {
            DriveType.Fixed => DownloadVolumeKind.FixedLocal,
            DriveType.Removable => DownloadVolumeKind.Removable,
            DriveType.Network => DownloadVolumeKind.Network,
            DriveType.CDRom => DownloadVolumeKind.OpticalDisc,
            DriveType.Ram => DownloadVolumeKind.RamDisk,
            _ => DownloadVolumeKind.Unknown,
        };
    }

    /// <summary>
    /// A rejection carries no folder path, only the code and message.
    /// </summary>
    private static ExplicitDownloadFolderDecision Reject(string code, string reason)
    {
        return new ExplicitDownloadFolderDecision(false, null, code, reason);
    }
}
