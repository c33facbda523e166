using System.Security.Cryptography;

namespace PelteRex.Core.Transactions;

/// <summary>
/// A backup generation is cleanup package = journal + recovery material as a whole. No independent
/// directory counting, and unfinished transactions keep their recovery materials forever.
/// </summary>
public sealed record BackupGeneration(
    string TransactionId,
    string DirectoryPath,
    DateTimeOffset CreatedAt);

public sealed record RetentionPlan(
    IReadOnlyList<BackupGeneration> Keep,
    IReadOnlyList<BackupGeneration> Remove,
    IReadOnlyList<string> ChineseNotes);

/// <summary>
/// Count and age cleanup policy. Removal failures are recorded and continued; deleting local files is
/// not equal to revoking the key server-side or guaranteeing forensic-grade erasure.
/// </summary>
public static class BackupRetentionPolicy
{
    public const int DefaultMaxGenerations = 3;
    public const int DefaultMaxAgeDays = 7;

    public static RetentionPlan Plan(
        IReadOnlyList<BackupGeneration> generations,
        IReadOnlySet<string> unresolvedTransactionIds,
        DateTimeOffset now,
        int maxGenerations = DefaultMaxGenerations,
        int maxAgeDays = DefaultMaxAgeDays)
    {
        ArgumentNullException.ThrowIfNull(generations);
        ArgumentNullException.ThrowIfNull(unresolvedTransactionIds);

        var keep = new List<BackupGeneration>();
        var remove = new List<BackupGeneration>();
        var notes = new List<string>();

        // Generations of unresolved transactions are kept whatever their age or count, so their
        // recovery material stays available.
        var locked = generations
            .Where(generation => unresolvedTransactionIds.Contains(generation.TransactionId))
            .OrderByDescending(generation => generation.CreatedAt)
            .ToList();
        var normal = generations
            .Where(generation => !unresolvedTransactionIds.Contains(generation.TransactionId))
            .OrderByDescending(generation => generation.CreatedAt)
            .ToList();

        keep.AddRange(locked);
        if (locked.Count > 0)
        {
            notes.Add($"未解决事务 {locked.Count} 个：其恢复材料保留，不参与自动清理。");
        }

        for (var i = 0; i < normal.Count; i++)
        {
            // A generation exactly maxAgeDays old is still kept, because expiry needs the age to
            // be strictly greater. Age and count are independent: either one alone is enough to
            // remove a generation.
            var expiredByAge = now - normal[i].CreatedAt > TimeSpan.FromDays(maxAgeDays);
            // Since normal is sorted newest first, i is the number of newer completed generations.
            // Unresolved ones never count toward the limit. Example: five recent completed
            // generations with maxGenerations 3 keep the newest three and remove two. A
            // maxGenerations of zero or less removes every completed generation.
            var expiredByCount = i >= maxGenerations;

            if (expiredByAge || expiredByCount)
            {
                remove.Add(normal[i]);
            }
            else
            {
                keep.Add(normal[i]);
            }
        }

        notes.Add($"已完成备份：保留 {keep.Count} 代，计划清理 {remove.Count} 代（上限 {maxGenerations} 代且 {maxAgeDays} 天）。");
        notes.Add("清理失败需记录；删除本地文件不等于服务端撤销 Key，也不保证取证级擦除。");

        return new RetentionPlan(keep, remove, notes);
    }
}

/// <summary>
/// On-disk recovery material for complete transactions: when any managed file is absent at baseline, the
/// reference is explicitly recorded so the transaction closes cleanly as a whole, never as a complete file
/// alongside a missing one. It owns local backup paths and computes SHA-256 itself; the executor never
/// supplies them. Responsible for offline spot-checks of the backup tree and correlating transactions
/// with existing backup directories.
/// </summary>
public sealed class RecoveryMaterialStore
{
    private readonly IFileOperations _files;
    private readonly string _backupsRoot;
    private readonly PelteRex.Core.Paths.ICloudSyncDetector _syncDetector;
    /// <summary>
    /// The no-op detector is only a placeholder. This flag records that no real detector was
    /// supplied, so every secret operation refuses.
    /// </summary>
    private readonly bool _hasSyncDetector;

    public RecoveryMaterialStore(
        IFileOperations files,
        string backupsRoot,
        PelteRex.Core.Paths.ICloudSyncDetector? syncDetector = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupsRoot);
        _files = files;
        _backupsRoot = Path.GetFullPath(backupsRoot);
        _hasSyncDetector = syncDetector is not null;
        _syncDetector = syncDetector ?? PelteRex.Core.Paths.NoCloudSyncDetector.Instance;
    }

    public string BackupsRoot => _backupsRoot;

    public bool IsUsableForSecrets(out string chineseReason)
    {
        // The root must pass the physical path guard against itself before any sync-root check
        // counts.
        if (!_hasSyncDetector ||
            !PelteRex.Core.Paths.ReparseAwarePathGuard.Instance.Inspect(_backupsRoot, _backupsRoot).Ok)
        {
            chineseReason = "秘密恢复材料需要明确的同步目录检查器和通过物理复核的根目录：未写入。";
            return false;
        }

        if (_syncDetector.IsInsideSyncRoot(_backupsRoot, out var root) && root is not null)
        {
            chineseReason = $"备份目录位于已知云同步根（{root.Source}：{root.Path}）：默认不得把含秘密材料放进同步目录。";
            return false;
        }

        chineseReason = "备份目录位于本机非同步私有位置。";
        return true;
    }

    /// <summary>Backup path the executor will write: one backup directory per transaction, in target order.</summary>
    public string PlanRelativePath(string transactionId, int index, string targetPath)
    {
        var fileName = Path.GetFileName(targetPath);
        // Index is zero-padded to two digits and separators are normalised to '/', which keeps the
        // recorded reference stable across platforms. Example: transaction "t1", index 3, target
        // ".../config.json" gives "t1/03-config.json.bak". IsOwnedReference relies on this exact
        // string.
        return Path.Combine(transactionId, $"{index:D2}-{fileName}.bak").Replace('\\', '/');
    }

    /// <summary>Local absolute path of the recovery material referenced by the record; rejects traversal and absolute paths.</summary>
    public string AbsolutePath(string relativePath)
    {
        // Rejects rooted paths, any colon, and "..", "." or empty segments. The empty-segment
        // check means "a//b" or a trailing slash fails too, so only plain downward paths reach the
        // combine.
        if (string.IsNullOrWhiteSpace(relativePath) ||
            Path.IsPathRooted(relativePath) ||
            relativePath.Contains(':') ||
            relativePath.Split('/', '\\').Any(p => p is ".." or "." or ""))
        {
            throw new IOException("恢复材料引用无效：拒绝绝对路径或穿越路径。");
        }

        var combined = Path.GetFullPath(Path.Combine(
            _backupsRoot,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The root gets a trailing separator before the prefix test, so a sibling such as
        // "backups2" does not pass as inside "backups".
        var rootWithSeparator = Path.TrimEndingDirectorySeparator(_backupsRoot) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
            !PelteRex.Core.Paths.ReparseAwarePathGuard.Instance.Inspect(combined, _backupsRoot).Ok)
        {
            throw new IOException("恢复材料不在通过物理复核的备份根目录内。");
        }

        return combined;
    }

    /// <summary>
    /// Whether a journal reference belongs to its claimed target position. Both absence and relative backup
    /// path are matched to the immutable target order and path.
    /// </summary>
    public bool IsOwnedReference(TransactionJournalRecord record, int index, FileBaseline file)
    {
        if (file.OriginallyAbsent)
        {
            // An originally absent file must carry no backup path; any recorded path for it is
            // treated as not owned.
            return file.BackupRelativePath is null;
        }

        return string.Equals(
            file.BackupRelativePath,
            PlanRelativePath(record.TransactionId, index, file.Path),
            StringComparison.Ordinal);
    }

    public void WriteStaging(string path, byte[] bytes, bool containsSecret)
    {
        // Non-secret staging writes skip the sync and path checks entirely.
        if (!containsSecret)
        {
            _files.WriteAllBytes(path, bytes);
            return;
        }

        // The guard is called with a null root here, so the staging path is not required to lie
        // under the backups root.
        if (!IsUsableForSecrets(out _) ||
            _syncDetector.IsInsideSyncRoot(path, out _) ||
            !PelteRex.Core.Paths.ReparseAwarePathGuard.Instance.Inspect(path, null).Ok)
        {
            throw new IOException("秘密暂存路径复核失败：同步目录、物理路径或检查器不安全。");
        }

        _files.WriteSecretFile(path, bytes);
        _files.VerifySecretFileProtection(path);
    }

    public bool IsSafeSecretPath(string path, out string reason)
    {
        if (!IsUsableForSecrets(out reason))
        {
            return false;
        }

        if (_syncDetector.IsInsideSyncRoot(path, out _))
        {
            reason = "路径位于同步目录内。";
            return false;
        }
        if (!PelteRex.Core.Paths.ReparseAwarePathGuard.Instance.Inspect(path, null).Ok)
        {
            reason = "路径物理复核失败。";
            return false;
        }

        // On success the reason is an empty string.
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Copies an existing recovery material verbatim (original bytes) and verifies the copy's SHA-256
    /// and size right away; size and hash must match the record, nothing else counts as success. Read
    /// failure, write failure, short write or hash mismatch are all explicit failures; true is returned
    /// only when the hash written equals expectedSha256 exactly. No new hash from imprecise sources is
    /// ever written into a record.
    /// </summary>
    public (bool Passed, BackupReference? Reference, string ChineseMessage) WriteBackup(
        string relativePath,
        byte[] originalBytes,
        string expectedSha256,
        bool containsSecret = true)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256);

        // The bytes are checked against the baseline hash before anything touches disk, so
        // mismatched content is never stored as a backup.
        if (!string.Equals(Sha256(originalBytes), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return (false, null, "读取到的原文件字节与记录的基线哈希不一致，已放弃备份（目标未改动）。");
        }

        try
        {
            var absolute = AbsolutePath(relativePath);
            if (containsSecret && !IsUsableForSecrets(out var backupReason))
            {
                return (false, null, backupReason);
            }
            if (containsSecret && _syncDetector.IsInsideSyncRoot(absolute, out _))
            {
                return (false, null, "备份文件位于同步目录内：未写入秘密材料。");
            }

            var directory = Path.GetDirectoryName(absolute);
            if (!string.IsNullOrEmpty(directory))
            {
                _files.EnsureDirectory(directory);
            }

            if (containsSecret)
            {
                _files.WriteSecretFile(absolute, originalBytes);
                _files.VerifySecretFileProtection(absolute);
            }
            else
            {
                _files.WriteAllBytes(absolute, originalBytes);
            }

            // The file is read back after writing, so a short or altered write shows up as a hash
            // mismatch rather than as success.
            var written = _files.ReadAllBytes(absolute);
            if (!string.Equals(Sha256(written), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return (false, null, "备份写回校验失败：备份字节与基线不一致（目标未改动）。");
            }

            // The reference records the expected hash and the length of the bytes read back, never
            // a hash taken from another source.
            return (true, new BackupReference(relativePath, expectedSha256, written.Length), "备份已写入并校验。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return (false, null, "备份写入失败（" + exception.GetType().Name + "）：目标未改动。");
        }
    }

    /// <summary>
    /// Offline spot-check of recovery material: read from disk again and recompute SHA-256 against
    /// expectedSha256. Missing, unreadable or any non-matching content is an explicit failure reason,
    /// never masked: a damaged backup could otherwise overwrite current target content during
    /// recovery. Content is never read into logs or exceptions.
    /// </summary>
    public (bool Verified, string ChineseMessage) VerifyBackup(
        string relativePath,
        string expectedSha256,
        bool containsSecret = true)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return (false, "事务没有记录可用的备份路径。");
        }

        string absolute;
        byte[] bytes;
        try
        {
            absolute = AbsolutePath(relativePath);
        }
        catch (IOException exception)
        {
            return (false, exception.Message);
        }

        // Existence is checked before the secret checks, so a missing file reports as missing.
        if (!_files.FileExists(absolute))
        {
            return (false, "备份文件缺失，不修改当前目标并保留材料。");
        }

        try
        {
            if (containsSecret)
            {
                if (!IsUsableForSecrets(out var secretReason))
                {
                    return (false, secretReason);
                }

                if (_syncDetector.IsInsideSyncRoot(absolute, out _))
                {
                    return (false, "备份文件位于同步目录内：不读取秘密材料。");
                }

                _files.VerifySecretFileProtection(absolute);
            }

            bytes = _files.ReadAllBytes(absolute);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return (false, "备份读取失败（" + exception.GetType().Name + "），不修改当前目标并保留材料。");
        }

        if (!string.Equals(Sha256(bytes), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return (false, "备份字节哈希与记录基线不一致（可能被截断、损坏或被替换），不修改当前目标并保留材料。");
        }

        return (true, "备份校验通过。");
    }

    /// <summary>Completes verification and reading inside one call, so the caller never sees an intermediate state that might have changed.</summary>
    public byte[] ReadVerifiedBackup(string relativePath, string expectedSha256, bool containsSecret = true)
    {
        var (result, message) = VerifyBackup(relativePath, expectedSha256, containsSecret);
        if (!result)
        {
            throw new InvalidOperationException(message);
        }

        // The path and secret checks run again after VerifyBackup because the file may change
        // between the two calls. The hash below is recomputed on the exact bytes returned.
        var absolute = AbsolutePath(relativePath);
        if (containsSecret)
        {
            if (!IsUsableForSecrets(out var reason) || _syncDetector.IsInsideSyncRoot(absolute, out _))
            {
                throw new IOException("备份读取前同步目录复核失败：" + reason);
            }

            _files.VerifySecretFileProtection(absolute);
        }

        var bytes = _files.ReadAllBytes(absolute);
        if (!string.Equals(Sha256(bytes), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("备份在核验与读取之间发生变化：未用于恢复。");
        }

        return bytes;
    }

    public IReadOnlyList<BackupGeneration> ListGenerations()
    {
        var results = new List<BackupGeneration>();
        // The directory name is taken as the transaction id and its last write time as the
        // creation time. Anything that touches a directory therefore resets its age.
        foreach (var directory in _files.EnumerateDirectories(_backupsRoot))
        {
            results.Add(new BackupGeneration(
                Path.GetFileName(directory),
                directory,
                _files.GetLastWriteTime(directory)));
        }

        return results;
    }

    /// <summary>
    /// Output is lowercase hex. Comparisons elsewhere are case-insensitive, so an uppercase
    /// expected hash still matches.
    /// </summary>
    public static string Sha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string Sha256OfText(string text) =>
        Sha256(System.Text.Encoding.UTF8.GetBytes(text));
}

public sealed record PermissionAssessment(bool Ok, bool RepairRequired, string ChineseMessage);

/// <summary>
/// Fail-closed by default: secrets can never be written by inference or guesswork, and safety detection
/// failure does not immediately mean the user machine is unsafe, but writing content containing secrets
/// must confirm or repair first.
/// </summary>
public sealed class FailClosedPermissionGuard : ITargetPermissionGuard
{
    public static readonly FailClosedPermissionGuard Instance = new();

    public PermissionAssessment Assess(string targetPath, bool willContainSecret)
    {
        // Writes without secrets pass with no ACL judgement. Secret writes are always refused
        // here, without asking for repair.
        if (!willContainSecret)
        {
            return new PermissionAssessment(true, false, "本次写入不含秘密，未做 ACL 判定。");
        }

        return new PermissionAssessment(
            false,
            false,
            "没有可用的目标权限检查器：写秘密前必须确认最终有效 ACL 只允许当前用户及原生机制所需的系统主体。");
    }
}

/// <summary>Test double, keyed by target full path; unmatched path uses Fallback (initially granted).</summary>
public sealed class ScriptedPermissionGuard : ITargetPermissionGuard
{
    private readonly Dictionary<string, PermissionAssessment> _byPath =
        new(StringComparer.OrdinalIgnoreCase);
    private PermissionAssessment _fallback = new(true, false, "夹具：权限合格。");

    public ScriptedPermissionGuard WithDefault(PermissionAssessment assessment)
    {
        _fallback = assessment;
        return this;
    }

    public ScriptedPermissionGuard WithPath(string path, PermissionAssessment assessment)
    {
        // Keys are normalised with GetFullPath and compared case-insensitively, so relative and
        // absolute spellings of one target hit the same entry.
        _byPath[Path.GetFullPath(path)] = assessment;
        return this;
    }

    public PermissionAssessment Assess(string targetPath, bool willContainSecret)
    {
        var key = Path.GetFullPath(targetPath);
        return _byPath.TryGetValue(key, out var assessment) ? assessment : _fallback;
    }
}
