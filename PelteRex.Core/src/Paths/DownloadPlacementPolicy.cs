/*
 * Picks a default download folder from a set of volume snapshots without creating anything on
 * disk. Each root is normalized to a drive root first. Only ready, fixed, local, non-system
 * volumes that are not reparse points and have enough free space are kept, with one snapshot per
 * root. The preferred root wins if it qualifies; otherwise the volume with the most free space is
 * chosen. If nothing qualifies, the decision asks the user to choose rather than falling back to
 * the system drive or removable media.
 */
namespace PelteRex.Core.Paths;

/// <summary>本机卷快照；适配层应当把 Windows/CIM 信息映射到这里。</summary>
public sealed record DownloadVolumeSnapshot(
    string RootPath,
    DownloadVolumeKind Kind,
    bool IsSystemVolume,
    long AvailableBytes,
    bool IsReady = true,
    bool RootIsReparsePoint = false);

/// <summary>默认下载位置建议。它不创建目录，也不会把下载放到系统盘静默兜底。</summary>
public sealed record DownloadLocationDecision(
    string? PlannedPath,
    string? SelectedRoot,
    long RequiredAvailableBytes,
    bool RequiresUserSelection,
    string ReasonCode,
    string ChineseReason);

public sealed record ExplicitDownloadFolderDecision(
    bool Accepted,
    string? TrustedPath,
    string ReasonCode,
    string ChineseReason);

/// <summary>
/// Stateless; every input comes in as an argument, so results depend only on the snapshots passed
/// to each call.
/// </summary>
public static class DownloadLocationPolicy
{
    /// <summary>20 GiB。</summary>
    public const long DefaultMinimumAvailableBytes = 20L * 1024 * 1024 * 1024;
    /// <summary>
    /// Compared through RootsEqual, so differences in letter case and a missing trailing separator
    /// do not stop a match.
    /// </summary>
    public const string PreferredRoot = @"D:\";

    public static DownloadLocationDecision Select(
        IEnumerable<DownloadVolumeSnapshot> volumes,
        long estimatedPackageBytes,
        long minimumAvailableBytes = DefaultMinimumAvailableBytes,
        string preferredRoot = PreferredRoot)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        // Zero is accepted for both sizes; only negative values throw.
        if (estimatedPackageBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(estimatedPackageBytes));
        }
        if (minimumAvailableBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumAvailableBytes));
        }

        // The stricter of the two sizes applies, e.g. a 5 GiB package with the 20 GiB minimum
        // requires 20 GiB, while a 30 GiB package requires 30 GiB.
        var required = Math.Max(estimatedPackageBytes, minimumAvailableBytes);
        // Normalize turns unusable roots into null, which the filter drops, and clamps negative
        // free space to zero; grouping ignores case, so duplicate reports of one drive collapse to
        // the copy with the most free space.
        var candidates = volumes
            .Select(Normalize)
            .Where(x => x is not null
                && x.Kind == DownloadVolumeKind.FixedLocal
                && x.IsReady
                && !x.IsSystemVolume
                && !x.RootIsReparsePoint
                && x.AvailableBytes >= required)
            .GroupBy(x => x!.RootPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(x => x!.AvailableBytes).First())
            .ToArray();

        // A qualifying preferred root is taken even when another volume has more free space.
        var preferred = candidates.FirstOrDefault(x => RootsEqual(x.RootPath, preferredRoot));
        // The root-name tiebreak keeps the choice stable when two volumes report the same free
        // space.
        var selected = preferred ?? candidates.OrderByDescending(x => x.AvailableBytes).ThenBy(x => x.RootPath, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        // Reached when no volume passes the filter, including an empty input.
        if (selected is null)
        {
            return new DownloadLocationDecision(
                PlannedPath: null,
                SelectedRoot: null,
                RequiredAvailableBytes: required,
                RequiresUserSelection: true,
                ReasonCode: "EXPLICIT_SELECTION_REQUIRED",
                ChineseReason: $"没有可自动使用且剩余空间至少为 {FormatGiB(required)} GiB 的非系统固定磁盘；请明确选择保存位置。不会自动改用系统盘或U盘。");
        }

        // Only a preferred-root pick gets the extra Develop level.
        var plannedPath = BuildPlannedPath(selected.RootPath, preferredLayout: preferred is not null);
        return new DownloadLocationDecision(
            plannedPath,
            selected.RootPath,
            required,
            false,
            preferred is null ? "LARGEST_NON_SYSTEM_SELECTED" : "PREFERRED_D_SELECTED",
            $"计划保存到 {plannedPath}；该目录只会在你确认下载后创建。");
    }

    /// <summary>
    /// E.g. D:\ with the preferred layout gives D:\Develop\PelteRex\Downloads; E:\ without it gives
    /// E:\PelteRex\Downloads.
    /// </summary>
    public static string BuildPlannedPath(string rootPath, bool preferredLayout = false)
    {
        // Throws instead of returning null, so callers get a usable path or an exception.
        var root = NormalizeRoot(rootPath) ?? throw new ArgumentException("必须提供本机盘符根路径。", nameof(rootPath));
        return preferredLayout
            ? Path.Combine(root, "Develop", "PelteRex", "Downloads")
            : Path.Combine(root, "PelteRex", "Downloads");
    }

    /// <summary>
    /// Reduces any local path to its drive root with a trailing separator, e.g. " d:\foo\bar "
    /// gives "d:\" with the case kept; returns null for blank, UNC, device or unparsable input.
    /// </summary>
    public static string? NormalizeRoot(string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return null;
        }

        var trimmed = rootPath.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return null; // UNC/device path 不是本机固定盘。
        }

        string fullPath;
        string? root;
        try
        {
            // A relative input resolves against the process's current directory, so it yields the
            // current drive's root.
            fullPath = Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            return null;
        }
        // Catches UNC roots that only appear after full-path expansion, e.g. input written with
        // forward slashes such as //server/share.
        if (root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return null;
        }
        // E.g. "D:" becomes "D:\".
        return Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    }

    private static DownloadVolumeSnapshot? Normalize(DownloadVolumeSnapshot volume)
    {
        var normalizedRoot = NormalizeRoot(volume.RootPath);
        return normalizedRoot is null
            ? null
            : volume with { RootPath = normalizedRoot, AvailableBytes = Math.Max(0, volume.AvailableBytes) };
    }

    /// <summary>
    /// Expects left to be normalized already; an unusable right side matches nothing.
    /// </summary>
    private static bool RootsEqual(string left, string right)
    {
        var normalizedRight = NormalizeRoot(right);
        return normalizedRight is not null
            && String.Equals(left, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rounds up, so 20 GiB plus one byte is shown as 21.
    /// </summary>
    private static long FormatGiB(long bytes) => (long)Math.Ceiling(bytes / (1024d * 1024 * 1024));
}
