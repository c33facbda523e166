/*
 * Runs configuration writes as journaled transactions and can later restore or close them. Apply
 * checks the plan and takes exclusive ownership of the targets. It then saves a journal record,
 * backs up existing baselines and moves to Applying; next it stages, reads back and atomically
 * replaces each target, and commits only after a full read-back and aggregation pass. Restore and
 * SafeAbandon load a journal record, check its owner, adapter, scope and root, and take the same
 * ownership lock; they then act on each file by comparing current SHA-256 hashes with the recorded
 * baseline and output hashes. All state shared across calls lives in the journal store and the
 * recovery material store.
 */
using System.Text;
using PelteRex.Core.Config;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;

namespace PelteRex.Core.Transactions;

/// <summary>持久化状态机驱动的配置写入、校验与恢复。</summary>
/// <remarks>
/// 应用：读取基线 → 计划哈希校验 → 先写日志（PREPARED）→ 备份 → 暂存写入+读回
/// 校验 → 事务内替换 → 读回哈希 → 最终读回校验 → 仅校验通过后才报告
/// CONFIG_WRITTEN。恢复：逐文件比较当前 SHA-256 与记录的新输出哈希，只有一致时
/// 才恢复基线；外部新内容一律保留。一切状态只在持久化的事务日志中。
/// </remarks>
public sealed class ConfigTransactionEngine
{
    /// <summary>
    /// Transaction state is never cached here: every check for open or overlapping transactions
    /// calls LoadAll or Load on this store again.
    /// </summary>
    private readonly ITransactionJournalStore _journal;
    private readonly IFileOperations _files;
    private readonly RecoveryMaterialStore _materials;
    private readonly ITargetPermissionGuard _permissions;
    private readonly ChineseLog _log;
    private readonly IPhysicalPathGuard _pathGuard;
    /// <summary>
    /// Normalized root that every target must sit under. When it is null, ApplyOwned blocks every
    /// write and ValidateRecoveryRecord rejects every record, so Restore and SafeAbandon cannot act
    /// either.
    /// </summary>
    private readonly string? _expectedRoot;
    /// <summary>
    /// When no ownership provider is injected, _ownership?.TryAcquire yields null in Apply, Restore
    /// and SafeAbandon. Each of them then returns a blocked or recovery-required result without
    /// writing anything.
    /// </summary>
    private readonly ITransactionWriteOwnership? _ownership;
    /// <summary>
    /// Adapter ids whose records may be recovered, compared ordinally. The default is an empty set,
    /// which makes ValidateRecoveryRecord fail for every record until trusted adapters are
    /// supplied.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlySet<string> _trustedRecoveryAdapters;

    /// <summary>
    /// Goes between a target path and a transaction id to name the staging file. For example,
    /// settings.json becomes settings.json.pelterex-stage-TX-… next to the target.
    /// </summary>
    public const string StageInfix = ".pelterex-stage-";

    public ConfigTransactionEngine(
        ITransactionJournalStore journal,
        IFileOperations files,
        RecoveryMaterialStore materials,
        ITargetPermissionGuard permissions,
        ChineseLog? log = null,
        IPhysicalPathGuard? pathGuard = null,
        string? expectedRoot = null,
        ITransactionWriteOwnership? ownership = null,
        System.Collections.Generic.IReadOnlySet<string>? trustedRecoveryAdapters = null)
    {
        // The four core collaborators are required; the remaining parameters fall back to defaults
        // below.
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(materials);
        ArgumentNullException.ThrowIfNull(permissions);
        _journal = journal;
        _files = files;
        _materials = materials;
        _permissions = permissions;
        _log = log ?? ChineseLog.CreateNull();
        // Without an injected guard, physical-path checks, staging cleanup and backup deletion use
        // the shared reparse-aware guard. The up-front checks in Apply, ApplyOwned and Restore
        // call ReparseAwarePathGuard.Instance directly either way.
        _pathGuard = pathGuard ?? ReparseAwarePathGuard.Instance;
        // A blank root counts as no root at all. Otherwise the root is stored as a full path, so
        // later guard calls and the StartsWith test in ValidateRecoveryRecord work on a normalized
        // form.
        _expectedRoot = string.IsNullOrWhiteSpace(expectedRoot) ? null : Path.GetFullPath(expectedRoot);
        _ownership = ownership;
        // A caller-supplied set is used as given, with its own comparer; only the default set is
        // ordinal.
        _trustedRecoveryAdapters = trustedRecoveryAdapters ?? new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>生成事务编号（时间戳 + 随机后缀）。</summary>
    public static string NewTransactionId() =>
        $"TX-{DateTime.Now:yyyyMMdd-HHmmss}-{System.Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant()}";

    /// <summary>扫描所有未完成事务并给出恢复决策（启动时调用）。</summary>
    public System.Collections.Generic.IReadOnlyList<OpenTransactionStatus> ScanOnStartup(MediaIdentityResult identity, bool liveSessionConfirmedOriginalMedia)
    {
        // Returns one status per open journal record and skips closed ones. The decision depends
        // only on identity and the live-session flag, so every open record receives the same
        // RecoveryDecision; only the note differs.
        ArgumentNullException.ThrowIfNull(identity);

        var result = new System.Collections.Generic.List<OpenTransactionStatus>();

        System.Collections.Generic.IReadOnlyList<TransactionJournalRecord> records;
        // If the journal cannot be read, the method returns a single placeholder status in
        // RecoveryRequired instead of an empty list. Startup therefore keeps every target blocked
        // rather than assuming there are no transactions.
        try
        {
            records = _journal.LoadAll();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // 当前用户内共享日志根目录本身无法确认时，不能把边界视为“没有
            // 事务”后继续接管：返回不可覆盖的恢复播格，由启动时继续阻断。
            return
            [
                new OpenTransactionStatus(
                    "UNCONFIRMABLE-JOURNAL",
                    TransactionPhase.RecoveryRequired,
                    new RecoveryDecision(RecoveryMode.ReadOnlyRecoveryRequired, false, false, false, false, false,
                        "JOURNAL_UNCONFIRMABLE", "事务日志无法确认：保留恢复材料，禁止写入或清理。"),
                    [],
                    "事务日志无法确认：所有目标保持阻断，请先处理损坏日志。"),
            ];
        }

        foreach (var record in records)
        {
            // IsOpen treats Prepared, Applying, RecoveryRequired and UserActionRequired as open.
            // Committed, Cancelled and any other phase are skipped.
            if (!IsOpen(record.Phase))
            {
                continue;
            }
            // An unconfirmable record keeps the policy decision, but its note is replaced with a
            // warning that overlapping targets stay blocked.
            var confirmable = _journal.IsConfirmable(record);
            var decision = RecoveryAuthorizationPolicy.Decide(identity, hasOpenTransaction: true, liveSessionConfirmedOriginalMedia: liveSessionConfirmedOriginalMedia);
            var note = confirmable
                ? decision.ChineseMessage
                : "事务日志不可确认：不对可能重叠的目标盲写，保留材料并保持 RECOVERY_REQUIRED。";
            // The status lists the recorded target paths as stored, without normalizing them.
            result.Add(new OpenTransactionStatus(record.TransactionId, record.Phase, decision, [.. record.Files.Select(file => file.Path)], note));
        }

        return result;
    }

    /// <summary>某目标路径是否仍被未完成事务占用（阻断新写入）。</summary>
    public bool IsTargetBlocked(string path)
    {
        // Compares fully qualified paths case-insensitively against every file of every open
        // record. For example, C:\root\a.json and c:\ROOT\A.JSON count as the same target.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        try
        {
            return _journal.LoadAll().Any(record =>
                IsOpen(record.Phase) &&
                record.Files.Any(file => string.Equals(Path.GetFullPath(file.Path), full, StringComparison.OrdinalIgnoreCase)));
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // A journal that cannot be read counts as blocking, so callers never start a write on
            // an unknown state.
            return true;
        }
    }

    /// <summary>执行一次受控应用事务。</summary>
    public ConfigApplyResult Apply(ConfigApplyRequest request)
    {
        // Wraps ApplyOwned with path inspection and the ownership lock. I/O, access and
        // not-supported exceptions anywhere in the chain end as RecoveryRequired instead of
        // propagating, including those ApplyOwned lets through.
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            // Every planned path is inspected before the lock is taken, and the first rejected
            // path stops the whole request with nothing written.
            foreach (var planned in request.Writes)
            {
                var pathCheck = ReparseAwarePathGuard.Instance.Inspect(planned.Path, _expectedRoot);
                if (!pathCheck.Ok)
                {
                    return new ConfigApplyResult(
                        ApplyOutcomeKind.RecoveryRequired, string.Empty, [],
                        "物理路径复核失败：" + pathCheck.ChineseMessage + "；保留材料，未写入。",
                        TransactionPhase.RecoveryRequired);
                }
            }

            // One lock covers the full paths of all targets at once. With no ownership provider
            // the result is null, and the request is blocked just below.
            var ownedLock = _ownership?.TryAcquire(request.Writes.Select(w => Path.GetFullPath(w.Path)).ToArray());
            try
            {
                if (ownedLock is null)
                {
                    return new ConfigApplyResult(
                        ApplyOutcomeKind.BlockedBySafetyCheck, string.Empty, [],
                        "尚未取得可验证的目标独占控制：本次未自动写入配置。",
                        TransactionPhase.Prepared);
                }

                // The journal is read again while the lock is held. If that read throws an I/O or
                // access exception, the outer catch turns it into RecoveryRequired before
                // ApplyOwned runs.
                _journal.LoadAll();
                return ApplyOwned(request);
            }
            finally
            {
                // The lock is released whatever ApplyOwned returns or throws.
                ownedLock?.Dispose();
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.NotSupportedException)
        {
            return new ConfigApplyResult(
                ApplyOutcomeKind.RecoveryRequired, string.Empty, [],
                "日志或写入边界无法确认，已保留恢复材料：" + ex.GetType().Name,
                TransactionPhase.RecoveryRequired);
        }
    }

    /// <summary>
    /// Runs the transaction proper under the caller's lock. Early returns before the first TrySave
    /// leave the journal untouched. Later failures leave the saved record in the journal, where
    /// open phases keep the targets blocked until Restore or SafeAbandon handles them.
    /// </summary>
    private ConfigApplyResult ApplyOwned(ConfigApplyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The id is TX- followed by local time as yyyyMMdd-HHmmss and the first six hex characters
        // of a new GUID in upper case. It also names staging files and is passed to
        // PlanRelativePath for backups.
        var transactionId = NewTransactionId();

        if (request.Writes.Count == 0)
        {
            return new ConfigApplyResult(ApplyOutcomeKind.AdapterUncertain, transactionId, [], "没有可写入的目标文件。", TransactionPhase.Prepared);
        }

        // Blocks when no root is set, when any scope is not User, or when the guard rejects a
        // path. It also blocks when two writes resolve to the same full path ignoring case:
        // a\x.json and A\X.json give a Distinct count of 1 against 2 writes.
        if (_expectedRoot is null || request.Writes.Select(w => Path.GetFullPath(w.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != request.Writes.Count || request.Writes.Any(w => w.Scope != "User" || !ReparseAwarePathGuard.Instance.Inspect(w.Path, _expectedRoot).Ok))
        {
            return new ConfigApplyResult(ApplyOutcomeKind.BlockedBySafetyCheck, transactionId, [], "目标根目录或用户范围无法确认，或同一目标重复出现：未写入。", TransactionPhase.Prepared);
        }

        foreach (var planned in request.Writes)
        {
            // The declared new hash must match the content actually planned. Staging and final
            // read-backs compare against ExpectedNewSha256, so a mismatch found only there would
            // surface after a target had been replaced.
            if (!string.Equals(RecoveryMaterialStore.Sha256(planned.NewContent), planned.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase))
            {
                return new ConfigApplyResult(ApplyOutcomeKind.AdapterUncertain, transactionId, [], "计划内容哈希与声明的新哈希不一致：拒绝写入。", TransactionPhase.Prepared);
            }
        }

        // The media identity gate runs before any journal read or file access in this method.
        var gate = RestrictedActionGate.DecideForNewActions(request.MediaIdentity);
        if (!gate.Allowed)
        {
            _log.Warn("身份门槛拒绝了配置写入。", new System.Collections.Generic.Dictionary<string, string> { ["判定"] = gate.ReasonCode });
            return new ConfigApplyResult(ApplyOutcomeKind.BlockedByMediaIdentity, transactionId, [], gate.ChineseMessage, TransactionPhase.Prepared);
        }

        // Any open record touching one of these targets blocks the request, so two open
        // transactions never share a file.
        var activeConflicts = _journal.LoadAll()
            .Where(record => IsOpen(record.Phase))
            .Where(record => record.Files.Any(file => request.Writes.Any(write => SamePath(file.Path, write.Path))))
            .ToList();
        if (activeConflicts.Count > 0)
        {
            return new ConfigApplyResult(ApplyOutcomeKind.BlockedBySafetyCheck, transactionId, [],
                "同一目标已有未完成事务（" + string.Join("、", activeConflicts.Select(record => record.TransactionId)) + "）：先完成恢复或经明确的安全放弃流程关闭旧事务，不能重叠写入。",
                TransactionPhase.Prepared);
        }

        // 秘密类写入：先确认恢复材料存储可用，再逐一校验目标权限（fail closed）。
        if (request.ContainsSecret)
        {
            // For secret writes, both the material store and every target's user-only permissions
            // must pass before anything is read or written. The first failure returns its own
            // message.
            if (!_materials.IsUsableForSecrets(out var reason))
            {
                return new ConfigApplyResult(ApplyOutcomeKind.BlockedBySafetyCheck, transactionId, [], reason, TransactionPhase.Prepared);
            }
            foreach (var planned in request.Writes)
            {
                var assessment = _permissions.Assess(planned.Path, requireUserOnly: true);
                if (!assessment.Ok)
                {
                    return new ConfigApplyResult(ApplyOutcomeKind.BlockedBySafetyCheck, transactionId, [],
                        assessment.ChineseMessage + "（目标：" + planned.Path + "）", TransactionPhase.Prepared);
                }
            }
        }

        // 写入前重新比对基线：外部内容已变（非缺失且不等于基线）一律不写入。
        var baselines = new System.Collections.Generic.List<FileBaseline>();
        var preBytes = new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Each target's current hash must equal the preview baseline. That baseline is ABSENT for
        // a file that did not exist, otherwise BaselineSha256, and a null baseline is compared as
        // the literal UNKNOWN. Any difference stops the request before the journal is written.
        for (var index = 0; index < request.Writes.Count; index++)
        {
            var planned = request.Writes[index];
            var exists = _files.FileExists(planned.Path);
            var currentHash = exists ? RecoveryMaterialStore.Sha256(_files.ReadAllBytes(planned.Path)) : "ABSENT";
            var expected = planned.OriginallyAbsent ? "ABSENT" : (planned.BaselineSha256 ?? "UNKNOWN");
            if (!string.Equals(currentHash, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new ConfigApplyResult(ApplyOutcomeKind.ConflictDetected, transactionId, [],
                    $"写入前外部修改冲突：{planned.Path} 当前内容既不等于预览基线（{expected}）也不等于预期（{currentHash} 为 ABSENT 判定结果）。已停止写入，未覆盖外部内容。", TransactionPhase.Prepared);
            }
            if (exists)
            {
                // Only existing files are kept, keyed by path case-insensitively, so the backup
                // loop below can fetch each existing baseline's bytes.
                preBytes[planned.Path] = _files.ReadAllBytes(planned.Path);
            }
            // Originally absent targets get no backup path; Restore deletes them instead of
            // copying anything back.
            var backupPath = planned.OriginallyAbsent
                ? null
                : _materials.PlanRelativePath(transactionId, index, planned.Path);
            baselines.Add(new FileBaseline(planned.Path, planned.OriginallyAbsent, planned.BaselineSha256, planned.ExpectedNewSha256, backupPath, planned.Scope));
        }

        // The record carries every baseline and the secret flag. Restore and SafeAbandon later use
        // the flag to decide whether permission and protection checks apply.
        var record = TransactionJournalRecord.Create(transactionId, request.EntryId, request.AdapterId, TransactionDirection.Apply, baselines, request.MediaIdentity.Evidence, request.ChineseSummary) with { ContainsSecret = request.ContainsSecret };

        // 日志先行：先落盘再进行任何文件替换。
        if (!TrySave(record, out var saveReason))
        {
            // This save happens before any backup or replacement, so a failure here leaves every
            // target unchanged.
            return new ConfigApplyResult(ApplyOutcomeKind.Failed, transactionId, [],
                "事务日志无法持久化（" + saveReason + "）：首次替换前已停止，目标未改动。", TransactionPhase.Prepared);
        }

        // 保存原始基线备份。
        foreach (var baseline in baselines.Where(baseline => !baseline.OriginallyAbsent))
        {
            var originalBytes = preBytes[baseline.Path];
            var backup = _materials.WriteBackup(baseline.BackupRelativePath!, originalBytes, baseline.OriginalSha256, request.ContainsSecret);
            // A failed backup returns after the journal record was saved. The record remains in
            // the journal for Restore or SafeAbandon, and no target has been touched.
            if (!backup.Passed)
            {
                return new ConfigApplyResult(ApplyOutcomeKind.Failed, transactionId, [],
                    "写入前备份失败：" + backup.ChineseMessage + " 目标未改动。", TransactionPhase.Prepared);
            }
        }

        // The record moves to Applying before any staging file exists. If this save fails, nothing
        // has been replaced yet.
        if (!TrySave(record.WithPhase(TransactionPhase.Applying), out var applyingSaveReason))
        {
            return new ConfigApplyResult(ApplyOutcomeKind.Failed, transactionId, [],
                "事务日志无法推进到 APPLYING（" + applyingSaveReason + "）：首次替换前已停止，目标未改动。", TransactionPhase.Prepared);
        }

        // 制备：全部暂存写入并读回校验。任一失败则本次未改动（替换前）。
        var failure = string.Empty;
        // Collects staging files that could not be removed after a failure; they are reported as
        // retained materials.
        var retainedStaging = new System.Collections.Generic.List<string>();
        for (var index = 0; index < request.Writes.Count; index++)
        {
            var planned = request.Writes[index];
            // Identity is rechecked before each file. A change partway through stops further
            // replacements, while targets replaced earlier keep their new content.
            if (request.IdentityRecheck is not null)
            {
                var observed = request.IdentityRecheck();
                if (!RestrictedActionGate.DecideForNewActions(observed).Allowed)
                {
                    failure = $"写入窗口内介质身份变化（{observed.Outcome}）：停止继续替换，保留恢复材料。";
                    break;
                }
            }
            try
            {
                // The staging file sits next to the target: the target path plus StageInfix plus
                // the transaction id.
                var staging = StagingPath(planned.Path, transactionId);
                // Target and staging paths are checked before writing and again before publishing,
                // because either path can change in between.
                if (!TryCheckPhysicalPaths(planned.Path, staging, out var pathSwap))
                {
                    failure = pathSwap;
                    break;
                }
                _materials.WriteStaging(staging, planned.NewContent, request.ContainsSecret);
                var readBack = _files.ReadAllBytes(staging);
                // After a read-back mismatch, DeleteStagingIfSafe removes the staging file only if
                // its bytes now hash to the expected value. Otherwise it is kept and listed in
                // retainedStaging.
                if (!string.Equals(RecoveryMaterialStore.Sha256(readBack), planned.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase))
                {
                    var cleanup = DeleteStagingIfSafe(planned.Path, staging, planned.ExpectedNewSha256, containsSecret: request.ContainsSecret);
                    if (!cleanup.Deleted) { retainedStaging.Add(staging); }
                    failure = cleanup.GuardRejected ? "暂存内容读回校验失败：" + planned.Path + "；" + cleanup.ChineseNote : "暂存内容读回校验失败：" + planned.Path;
                    break;
                }
                if (!TryCheckPhysicalPaths(planned.Path, staging, out var prePublishSwap))
                {
                    var cleanup = DeleteStagingIfSafe(planned.Path, staging, planned.ExpectedNewSha256, containsSecret: request.ContainsSecret);
                    if (!cleanup.Deleted) { retainedStaging.Add(staging); }
                    failure = cleanup.GuardRejected ? prePublishSwap + "；" + cleanup.ChineseNote : prePublishSwap;
                    break;
                }
                // Under the lock, the target must still hold its baseline, or be absent if it is
                // new. The thrown IOException is caught below and becomes this file's failure
                // message.
                var lockedCurrentHash = _files.FileExists(planned.Path) ? RecoveryMaterialStore.Sha256(_files.ReadAllBytes(planned.Path)) : "ABSENT";
                var lockedExpected = planned.OriginallyAbsent ? "ABSENT" : planned.BaselineSha256;
                if (!string.Equals(lockedCurrentHash, lockedExpected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.IO.IOException("独占窗口内目标内容发生变化：停止替换。 ");
                }
                // For secrets, the staging file's protection and the target's permissions are
                // checked right before the replace, and the target is checked again right after.
                // Each failure becomes an IOException handled below.
                if (request.ContainsSecret)
                {
                    _files.VerifySecretFileProtection(staging);
                    if (!_permissions.Assess(planned.Path, requireUserOnly: true).Ok)
                    {
                        throw new System.IO.IOException("替换前目标权限发生变化：停止写入。");
                    }
                }

                // 替换失败不丢弃暂存与恢复入口；这是后续恢复的输入。
                _files.ReplaceAtomically(staging, planned.Path);
                // A failed permission check after the replace leaves the new content in place and
                // sends the transaction to RecoveryRequired.
                if (request.ContainsSecret && !_permissions.Assess(planned.Path, requireUserOnly: true).Ok)
                {
                    throw new System.IO.IOException("替换后目标权限不安全：需要恢复处理。");
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.NotSupportedException)
            {
                // Only the first failure is kept, and the loop stops, so later targets are neither
                // staged nor replaced.
                failure = "替换失败（" + ex.GetType().Name + "）：" + planned.Path;
                break;
            }
        }

        if (failure.Length == 0)
        {
            // After all replacements, the Applying record is saved again; if that save fails, the
            // transaction still goes to RecoveryRequired.
            if (!TrySave(record.WithPhase(TransactionPhase.Applying), out var postUpdateSaveReason))
            {
                failure = "替换后事务日志写入失败（" + postUpdateSaveReason + "）";
            }
        }
        // Read-back runs over every planned target even after a failure. The outcomes therefore
        // show which targets hold the new content and which do not.
        var readBackOutcomes = BuildReadBackOutcomes(request, out var validationFailure);
        if (failure.Length > 0 || validationFailure.Length > 0)
        {
            // A replacement failure takes precedence over a read-back failure in the reported
            // note.
            var note = failure.Length > 0 ? failure : validationFailure;
            var failedRecord = record.WithPhase(TransactionPhase.RecoveryRequired);
            // The RecoveryRequired save is attempted once, and its own failure is folded into the
            // message instead of being thrown.
            var saveNote = TrySave(failedRecord, out var failedSaveReason)
                ? "失败已记入事务日志：" + note
                : "失败已发生且日志更新失败（" + failedSaveReason + "）：" + note;
            // Only staging files that could not be deleted are named here; backups are kept in
            // every case.
            var retainedNote = retainedStaging.Count > 0 ? "物理路径复核失败，已保留暂存文件（" + string.Join("、", retainedStaging) + "）与恢复材料，未删除任何字节。" : string.Empty;
            return new ConfigApplyResult(ApplyOutcomeKind.RecoveryRequired, transactionId, readBackOutcomes, saveNote + " " + retainedNote + "保留恢复材料，不报告 CONFIG_WRITTEN。", TransactionPhase.RecoveryRequired) { RetainedMaterials = retainedStaging };
        }

        // The committed record is built and aggregated before it is saved. Only an aggregate phase
        // of Committed lets the save go ahead.
        var committed = record.WithPhase(TransactionPhase.Committed, finalReadBackPassed: true);
        var aggregate = TransactionAggregator.Aggregate(committed, readBackOutcomes, journalConfirmable: true);
        if (aggregate.Phase != TransactionPhase.Committed)
        {
            // When aggregation disagrees, the record is saved back as Applying, which keeps it
            // open and the targets blocked.
            TrySave(record.WithPhase(TransactionPhase.Applying), out _);
            return new ConfigApplyResult(ApplyOutcomeKind.AdapterUncertain, transactionId, readBackOutcomes, aggregate.ChineseText, aggregate.Phase);
        }

        // The files were verified, but without a durable Committed record the result falls back to
        // RecoveryRequired. The journal is then marked that way on a best-effort basis.
        if (!TrySave(committed, out var commitSaveReason))
        {
            // 最终读回已成功但未能持久化：仅保留 RECOVERY_REQUIRED，不报告已应用。
            TrySave(record.WithPhase(TransactionPhase.RecoveryRequired), out _);
            return new ConfigApplyResult(ApplyOutcomeKind.RecoveryRequired, transactionId, readBackOutcomes,
                "提交结果无法持久化（" + commitSaveReason + "）：不报告 CONFIG_WRITTEN，保留恢复材料。",
                TransactionPhase.RecoveryRequired);
        }

        // Success is logged only after the Committed record has been saved.
        _log.Info("配置写入完成并读回校验通过。", new System.Collections.Generic.Dictionary<string, string> { ["事务"] = transactionId, ["文件数"] = readBackOutcomes.Count.ToString() });
        return new ConfigApplyResult(ApplyOutcomeKind.ConfigWritten, transactionId, readBackOutcomes,
            "全部目标已写入并读回校验通过，提交结果已持久化：CONFIG_WRITTEN（不代表目标 Agent 已加载）。",
            TransactionPhase.Committed);
    }

    /// <summary>将未完成事务恢复到日志基线（仅当策略允许时）。</summary>
    public ConfigRestoreResult Restore(string transactionId, RecoveryDecision authorization)
    {
        // Checks the record and every path before taking the lock, then again under the lock in
        // RestoreOwned, because the journal can change in between.
        try
        {
            var record = _journal.Load(transactionId);
            if (!ValidateRecoveryRecord(record, transactionId))
            {
                return new ConfigRestoreResult(ApplyOutcomeKind.RecoveryRequired, transactionId, TransactionPhase.RecoveryRequired, [], "恢复记录归属无法确认：未写入，保留材料。", []);
            }
            foreach (var file in record.Files)
            {
                var pathCheck = ReparseAwarePathGuard.Instance.Inspect(file.Path, _expectedRoot);
                if (!pathCheck.Ok)
                {
                    TrySave(record.WithPhase(TransactionPhase.RecoveryRequired), out _);
                    var note = "物理路径复核失败：" + pathCheck.ChineseMessage + "；保留暂存文件与恢复材料，未删除任何字节。";
                    // Lists each backup path and each target's staging path as retained. OfType
                    // drops the null backup paths of originally absent files.
                    return new ConfigRestoreResult(ApplyOutcomeKind.RecoveryRequired, transactionId, TransactionPhase.RecoveryRequired, [.. record.Files.Select(f => new JournalFileOutcome(f.Path, FileState.IoError, null, note))], note, [.. record.Files.SelectMany(f => new[] { f.BackupRelativePath, StagingPath(f.Path, transactionId) }).OfType<string>()]);
                }
            }
            // The lock covers every recorded target; without an ownership provider it is null and
            // no restore write happens.
            var ownedLock = _ownership?.TryAcquire(record.Files.Select(f => Path.GetFullPath(f.Path)).ToArray());
            try
            {
                if (ownedLock is null)
                {
                    return new ConfigRestoreResult(ApplyOutcomeKind.RecoveryRequired, transactionId, TransactionPhase.RecoveryRequired, [], "尚未取得可验证的目标独占控制：未执行恢复写入。", []);
                }
                _journal.LoadAll();
                // Besides reloading the journal under the lock, the restore stops if any other
                // open record shares a target with this one.
                if (_journal.LoadAll().Any(other => other.TransactionId != transactionId && IsOpen(other.Phase) && other.Files.Any(a => record.Files.Any(b => SamePath(a.Path, b.Path)))))
                {
                    return new ConfigRestoreResult(ApplyOutcomeKind.RecoveryRequired, transactionId, TransactionPhase.RecoveryRequired, [], "同一目标另有未完成事务：未执行恢复写入。", []);
                }
                return RestoreOwned(transactionId, authorization);
            }
            finally { ownedLock?.Dispose(); }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.NotSupportedException)
        {
            // Exceptions from loading, path inspection, locking or RestoreOwned end here with no
            // outcomes and nothing listed as retained.
            return new ConfigRestoreResult(ApplyOutcomeKind.RecoveryRequired, transactionId, TransactionPhase.RecoveryRequired, [], "恢复边界复核失败，保留材料：" + ex.GetType().Name, []);
        }
    }

    /// <summary>
    /// Decides per file, writes the journal as a Restore-direction record, and reports
    /// RecoveryRequired unless every path check, staging cleanup and journal save succeeded.
    /// </summary>
    private ConfigRestoreResult RestoreOwned(string transactionId, RecoveryDecision authorization)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ArgumentNullException.ThrowIfNull(authorization);

        // The record is reloaded and revalidated under the lock, so decisions use the journal as
        // it stands now.
        var record = _journal.Load(transactionId);
        if (!ValidateRecoveryRecord(record, transactionId))
        {
            return new ConfigRestoreResult(ApplyOutcomeKind.RecoveryRequired, transactionId, TransactionPhase.RecoveryRequired, [], "事务日志缺失或不可确认：不对可能重叠的目标盲写，保留恢复材料。", []);
        }

        // Without permission to write, nothing is touched. The recorded backup paths are returned
        // so the caller knows which materials remain.
        if (!authorization.MayWriteRecovery)
        {
            return new ConfigRestoreResult(
                ApplyOutcomeKind.RecoveryRequired,
                transactionId,
                record.Phase,
                [],
                authorization.ChineseMessage,
                [.. record.Files.Where(file => file.BackupRelativePath is not null).Select(file => file.BackupRelativePath!)]);
        }

        var outcomes = new System.Collections.Generic.List<JournalFileOutcome>();
        var pending = new System.Collections.Generic.List<string>();
        var rejectedPaths = new System.Collections.Generic.List<string>();

        // Each file is judged by its current hash. The baseline hash means nothing needs doing,
        // this transaction's output hash means restore or delete, and anything else is external
        // content that is kept.
        foreach (var file in record.Files)
        {
            var currentHash = _files.FileExists(file.Path)
                ? RecoveryMaterialStore.Sha256(_files.ReadAllBytes(file.Path))
                : "ABSENT";

            // For a file that did not exist before, restoring means making it absent again, but
            // only if it still holds this transaction's output.
            if (file.OriginallyAbsent)
            {
                if (currentHash == "ABSENT")
                {
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.BaselineVerified, null, "原为 ABSENT，当前仍不存在。"));
                    continue;
                }
                // A file matching this transaction's output is deleted only after the path check
                // and a fresh hash read confirm it is still exactly that output.
                if (string.Equals(currentHash, file.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase))
                {
                    var staging = StagingPath(file.Path, transactionId);
                    if (!TryCheckPhysicalPaths(file.Path, staging, out var swapReason))
                    {
                        rejectedPaths.Add(swapReason);
                        RetainForRecovery(file, pending);
                        outcomes.Add(new JournalFileOutcome(file.Path, FileState.IoError, currentHash, swapReason + "；已保留恢复材料，未删除任何文件。"));
                        continue;
                    }
                    try
                    {
                        if (!string.Equals(RecoveryMaterialStore.Sha256(_files.ReadAllBytes(file.Path)), file.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase)) { throw new System.IO.IOException("恢复删除前目标发生变化：不删除外部内容。"); }
                        _files.DeleteFile(file.Path);
                        outcomes.Add(new JournalFileOutcome(file.Path, FileState.RestoredVerified, null, "删除了仍匹配本事务输出的文件。"));
                    }
                    catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                    {
                        outcomes.Add(new JournalFileOutcome(file.Path, FileState.IoError, currentHash, "删除失败：" + ex.GetType().Name));
                    }
                }
                else
                {
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.ExternalConflict, currentHash, "外部创建的文件：保留，不删除。"));
                }
                continue;
            }

            // The target already holds the baseline; for secret records the target permissions
            // must also pass before it counts as verified.
            if (string.Equals(currentHash, file.OriginalSha256, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (record.ContainsSecret && !_permissions.Assess(file.Path, requireUserOnly: true).Ok)
                    {
                        throw new System.UnauthorizedAccessException("基线内容已恢复，但秘密文件权限尚不安全。");
                    }
                }
                catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.NotSupportedException)
                {
                    RetainForRecovery(file, pending);
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.IoError, currentHash,
                        "基线内容相同但权限未通过复核：保留恢复入口与材料，不报告 CONFIG_RESTORED。"));
                    continue;
                }
                outcomes.Add(new JournalFileOutcome(file.Path, FileState.BaselineVerified, currentHash, "已处于基线内容，无需改写。"));
                continue;
            }

            // Content that is neither the baseline nor this transaction's output came from
            // elsewhere and is never overwritten.
            if (!string.Equals(currentHash, file.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase))
            {
                outcomes.Add(new JournalFileOutcome(file.Path, FileState.ExternalConflict, currentHash, "外部新内容：不覆盖，保留冲突。"));
                continue;
            }

            // 当前内容匹配本事务的输出：读取并校验备份，再恢复。
            var verify = _materials.VerifyBackup(file.BackupRelativePath ?? string.Empty, file.OriginalSha256, record.ContainsSecret);
            // A backup that fails verification leaves the target as it is, marks the file Unknown,
            // and lists the backup as pending.
            if (!verify.Verified)
            {
                // A missing backup path is reported as a placeholder text.
                pending.Add(file.BackupRelativePath ?? "(未记录备份路径)");
                outcomes.Add(new JournalFileOutcome(file.Path, FileState.Unknown, currentHash, "备份校验失败：" + verify.ChineseMessage));
                continue;
            }

            try
            {
                var originalBytes = _materials.ReadVerifiedBackup(file.BackupRelativePath, file.OriginalSha256, record.ContainsSecret);
                var staging = StagingPath(file.Path, transactionId);
                if (!TryCheckPhysicalPaths(file.Path, staging, out var swapReason))
                {
                    rejectedPaths.Add(swapReason);
                    RetainForRecovery(file, pending);
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.IoError, currentHash, swapReason + "；已保留恢复材料，未写入任何字节。"));
                    continue;
                }
                // For secrets, the backup file's protection and the target's permissions are
                // checked before the baseline bytes are staged.
                if (record.ContainsSecret)
                {
                    _files.VerifySecretFileProtection(_materials.AbsolutePath(file.BackupRelativePath!));
                    if (!_permissions.Assess(file.Path, requireUserOnly: true).Ok) { throw new System.IO.IOException("恢复目标权限不安全：未写入。"); }
                }
                _materials.WriteStaging(staging, originalBytes, record.ContainsSecret);
                var readBack = _files.ReadAllBytes(staging);
                if (!string.Equals(RecoveryMaterialStore.Sha256(readBack), file.OriginalSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // On mismatch, both the staging file and the backup reference are kept. The
                    // thrown IOException is caught below and the file is reported as IoError.
                    pending.Add(staging);
                    RetainForRecovery(file, pending);
                    throw new System.IO.IOException("恢复暂存内容读回哈希不匹配：未替换目标，保留材料。");
                }
                if (!TryCheckPhysicalPaths(file.Path, staging, out var prePublishSwap))
                {
                    // When the pre-publish path check fails, the staging file is deleted only if
                    // it still holds the baseline bytes; otherwise it is listed as pending.
                    var cleanup = DeleteStagingIfSafe(file.Path, staging, file.OriginalSha256, containsSecret: record.ContainsSecret);
                    rejectedPaths.Add(prePublishSwap);
                    RetainForRecovery(file, pending);
                    if (!cleanup.Deleted) { pending.Add(staging); }
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.IoError, currentHash, prePublishSwap + "；" + cleanup.ChineseNote + "已保留恢复材料，未替换任何目标。"));
                    continue;
                }
                // Right before the replace, the target must still hold this transaction's output;
                // otherwise external content has appeared and is not overwritten.
                var locked = RecoveryMaterialStore.Sha256(_files.ReadAllBytes(file.Path));
                if (!string.Equals(locked, file.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase)) { throw new System.IO.IOException("恢复替换前目标发生变化：不覆盖外部内容。"); }
                if (record.ContainsSecret) { _files.VerifySecretFileProtection(staging); if (!_permissions.Assess(file.Path, requireUserOnly: true).Ok) { throw new System.IO.IOException("恢复替换前目标权限发生变化：未写入。"); } }
                _files.ReplaceAtomically(staging, file.Path);
                if (record.ContainsSecret && !_permissions.Assess(file.Path, requireUserOnly: true).Ok) { throw new System.IO.IOException("恢复后的目标权限不安全：需要继续恢复处理。"); }
                // The result is read back after the replace, and only a baseline match counts as
                // RestoredVerified.
                var restored = _files.FileExists(file.Path) ? RecoveryMaterialStore.Sha256(_files.ReadAllBytes(file.Path)) : "ABSENT";
                if (string.Equals(restored, file.OriginalSha256, StringComparison.OrdinalIgnoreCase))
                {
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.RestoredVerified, restored, "已恢复并验证回到基线。"));
                }
                else
                {
                    outcomes.Add(new JournalFileOutcome(file.Path, FileState.Unknown, restored, "恢复后读回与基线不一致。"));
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.InvalidOperationException or NotSupportedException)
            {
                outcomes.Add(new JournalFileOutcome(file.Path, FileState.IoError, currentHash, "恢复写入失败：" + ex.GetType().Name));
            }
        }

        // The final sweep removes each target's staging file, accepting either the baseline or the
        // output hash. Any staging file that stays behind keeps the result in RecoveryRequired.
        foreach (var file in record.Files)
        {
            var stagingPath = StagingPath(file.Path, transactionId);
            var cleanup = DeleteStagingIfSafe(file.Path, stagingPath, file.OriginalSha256, file.ExpectedNewSha256, containsSecret: record.ContainsSecret);
            if (cleanup.GuardRejected) { rejectedPaths.Add(cleanup.GuardReason); }
            if (!cleanup.Deleted && _files.FileExists(stagingPath))
            {
                pending.Add(stagingPath);
            }
        }

        // Bookkeeping is complete only with no rejected path and nothing pending, including
        // pending entries added for earlier per-file failures.
        var bookkeepingComplete = rejectedPaths.Count == 0 && pending.Count == 0;
        var restoring = record with { Direction = TransactionDirection.Restore };
        // The record is first saved in its old phase with the Restore direction and
        // restoreRecordDurable set. Only if that save succeeds is the final phase written, so an
        // interruption between the two leaves the old phase.
        var durableRecord = restoring.WithPhase(record.Phase, restoreRecordDurable: true);
        var recordSaved = TrySave(durableRecord, out var recordSaveReason);
        // If the first save failed, the aggregate sees RestoreRecordDurable as false.
        var finalRecord = recordSaved ? durableRecord : durableRecord with { RestoreRecordDurable = false };
        var aggregate = TransactionAggregator.Aggregate(finalRecord, outcomes, journalConfirmable: true);
        // Incomplete bookkeeping overrides the aggregate phase and keeps RecoveryRequired.
        var phase = bookkeepingComplete ? aggregate.Phase : TransactionPhase.RecoveryRequired;
        if (recordSaved)
        {
            if (!TrySave(finalRecord.WithPhase(phase, restoreRecordDurable: true), out var finalSaveReason))
            {
                bookkeepingComplete = false;
                phase = TransactionPhase.RecoveryRequired;
                pending.Add("恢复最终状态未能持久化：" + finalSaveReason);
            }
        }
        else
        {
            pending.Add("恢复记录未能持久化：" + recordSaveReason);
        }

        // Incomplete bookkeeping always yields RecoveryRequired. Otherwise the aggregate phase
        // maps to a kind, and any phase not listed becomes Failed.
        var kind = !bookkeepingComplete
            ? ApplyOutcomeKind.RecoveryRequired
            : aggregate.Phase switch
            {
                TransactionPhase.ConfigRestored => ApplyOutcomeKind.ConfigRestored,
                TransactionPhase.PartialConflict => ApplyOutcomeKind.PartialConflict,
                TransactionPhase.RecoveryRequired => ApplyOutcomeKind.RecoveryRequired,
                _ => ApplyOutcomeKind.Failed,
            };

        // The failure note names rejected paths when there are any, and says whether any target
        // was already restored or deleted.
        var note = bookkeepingComplete
            ? aggregate.ChineseText
            : (rejectedPaths.Count > 0 ? "物理路径复核失败，已拒绝不安全的写入或删除（" + string.Join("；", rejectedPaths) + "）。" : "恢复材料清理或恢复记录持久化未完成。")
              + (outcomes.Any(o => o.State == FileState.RestoredVerified) ? "部分目标已恢复或删除，尚未完成全部恢复。" : "本次未完成目标恢复。")
              + "保持 RECOVERY_REQUIRED；保留暂存文件与恢复材料，不报告恢复完成。";
        return new ConfigRestoreResult(kind, transactionId, phase, outcomes, note, pending);
    }

    /// <summary>
    /// Adds the backup reference once, compared ordinally. Files without a backup path share one
    /// placeholder entry, so several of them add it only once.
    /// </summary>
    private static void RetainForRecovery(FileBaseline file, System.Collections.Generic.List<string> retained)
    {
        var reference = file.BackupRelativePath ?? "(未记录备份路径)";
        if (!retained.Contains(reference, StringComparer.Ordinal)) { retained.Add(reference); }
    }

    /// <summary>明确安全放弃：仅在备份经校验可恢复时，才关闭未完成事务。</summary>
    public SafeAbandonResult SafeAbandon(string transactionId, RecoveryDecision authorization, bool userExplicitConsent, bool deleteSecretMaterials)
    {
        try
        {
            // Consent and authorization are checked before the journal is read; SafeAbandonOwned
            // checks both again.
            if (!userExplicitConsent || !authorization.MaySafeAbandon)
            {
                return new SafeAbandonResult(false, "需要用户明确同意并取得恢复授权，才能安全放弃。", [], []);
            }
            var record = _journal.Load(transactionId);
            if (!ValidateRecoveryRecord(record, transactionId)) { return new SafeAbandonResult(false, "日志、用户、适配器、目标或材料归属无法确认：未关闭事务。", [], []); }
            // The same whole-record ownership lock as Restore; without a provider the transaction
            // stays open.
            var ownedLock = _ownership?.TryAcquire(record.Files.Select(f => Path.GetFullPath(f.Path)).ToArray());
            try
            {
                if (ownedLock is null)
                {
                    return new SafeAbandonResult(false, "未取得可验证的独占控制：事务保持未完成，材料保留。", [], []);
                }
                _journal.LoadAll();
                return SafeAbandonOwned(transactionId, authorization, userExplicitConsent, deleteSecretMaterials);
            }
            finally { ownedLock?.Dispose(); }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.NotSupportedException)
        {
            // Unlike the other refusals, this one returns the transaction id in the pending list.
            return new SafeAbandonResult(false, "安全放弃边界复核失败，保留占用和材料：" + ex.GetType().Name, [], [transactionId]);
        }
    }

    /// <summary>
    /// A record passes only if the journal confirms it, its id matches, its schema version is 1,
    /// its owner identity is the current one, its adapter is trusted and a root is set.
    /// </summary>
    private bool ValidateRecoveryRecord([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] TransactionJournalRecord? record, string transactionId)
    {
        if (!_journal.IsConfirmable(record) || record is null || record.TransactionId != transactionId ||
            record.SchemaVersion != 1 ||
            record.OwnerIdentity != TransactionJournalRecord.CurrentOwnerIdentity ||
            !_trustedRecoveryAdapters.Contains(record.AdapterId) || _expectedRoot is null)
        {
            return false;
        }
        for (var index = 0; index < record.Files.Count; index++)
        {
            var file = record.Files[index];
            // Each file must be User scope, must lie strictly under the root and must be an owned
            // reference. For example, root C:\cfg gives the prefix C:\cfg\, which rejects both
            // C:\cfg2\a.json and C:\cfg itself.
            if (file.Scope != "User" || !Path.GetFullPath(file.Path).StartsWith(Path.TrimEndingDirectorySeparator(_expectedRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !_materials.IsOwnedReference(record, index, file)) { return false; }
            // The resolved path is not used; the call runs for each recorded backup, and any
            // exception it throws leaves this method.
            if (file.BackupRelativePath is not null) { _materials.AbsolutePath(file.BackupRelativePath); }
        }
        return true;
    }

    /// <summary>
    /// Closes an open transaction as Cancelled without writing new values. When deletion is
    /// requested, it closes only if every backup and staging file was removed.
    /// </summary>
    private SafeAbandonResult SafeAbandonOwned(string transactionId, RecoveryDecision authorization, bool userExplicitConsent, bool deleteSecretMaterials)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ArgumentNullException.ThrowIfNull(authorization);

        if (!userExplicitConsent)
        {
            return new SafeAbandonResult(false, "安全放弃需要用户明确同意后果后才能执行。", [], []);
        }
        if (!authorization.MaySafeAbandon)
        {
            return new SafeAbandonResult(false, authorization.ChineseMessage, [], []);
        }

        var record = _journal.Load(transactionId);
        if (!ValidateRecoveryRecord(record, transactionId))
        {
            return new SafeAbandonResult(false, "没有找到该事务的日志，未做任何关闭动作。", [], []);
        }
        // A committed transaction cannot be abandoned; its targets already hold the new content.
        if (record.Phase == TransactionPhase.Committed)
        {
            return new SafeAbandonResult(false, "该事务已 COMMITTED：安全放弃不得修改已提交目标的配置。", [], []);
        }

        // 存在原有基线时，删除材料前必须能证明可以恢复；否则拒绝，绝不把“不知道备份”
        // 误写成已经安全放弃。新建无基线目标不需要备份即可明确关闭。
        var cleared = new System.Collections.Generic.List<string>();
        var pendingManual = new System.Collections.Generic.List<string>();

        // Every recorded backup must verify before anything is deleted, and the first failure
        // returns with that backup listed. Files without a backup path are skipped.
        foreach (var file in record.Files.Where(file => file.BackupRelativePath is not null))
        {
            var verify = _materials.VerifyBackup(file.BackupRelativePath!, file.OriginalSha256, record.ContainsSecret);
            if (!verify.Verified)
            {
                return new SafeAbandonResult(false, verify.ChineseMessage,
                    [],
                    [file.BackupRelativePath!]);
            }
            // v1 秘密类事务恢复需要目标和暂存两端的安全帐权限；基线备份也必须
            // 跟随同一安全边界。缺少可复核权限或绕过决策边界都不能用来清理。
            if (record.ContainsSecret) { _files.VerifySecretFileProtection(_materials.AbsolutePath(file.BackupRelativePath!)); }
        }

        // When deleting, every staging file is checked first. A single unconfirmable one stops the
        // abandon before any backup or staging file is removed.
        if (deleteSecretMaterials)
        {
            foreach (var file in record.Files)
            {
                var stagingPath = StagingPath(file.Path, transactionId);
                if (_files.FileExists(stagingPath))
                {
                    if (record.ContainsSecret && !_materials.IsSafeSecretPath(stagingPath, out var secretPathReason))
                    {
                        return new SafeAbandonResult(false, secretPathReason, [], [stagingPath]);
                    }
                    if (!TryCheckPhysicalPaths(file.Path, stagingPath, out var pathReason))
                    {
                        return new SafeAbandonResult(false, pathReason, [], [stagingPath]);
                    }
                    var currentHash = RecoveryMaterialStore.Sha256(_files.ReadAllBytes(stagingPath));
                    if (!string.Equals(currentHash, file.OriginalSha256, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(currentHash, file.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        return new SafeAbandonResult(false, "暂存材料归属无法确认：保留文件和事务占用。", [], [stagingPath]);
                    }
                }
            }
            // Backups are deleted only when the guard accepts their path under BackupsRoot. A
            // rejected or failed backup is listed for manual handling, and the loop goes on.
            foreach (var file in record.Files.Where(file => file.BackupRelativePath is not null))
            {
                var backupPath = _materials.AbsolutePath(file.BackupRelativePath!);
                try
                {
                    if (_files.FileExists(backupPath))
                    {
                        var check = _pathGuard.Inspect(backupPath, _materials.BackupsRoot);
                        if (!check.Ok)
                        {
                            pendingManual.Add(file.BackupRelativePath! + "（物理路径复核失败，未删除：" + check.ChineseMessage + "）");
                            continue;
                        }
                        _files.DeleteFile(backupPath);
                        // Deletion is confirmed by checking existence again; a file still present
                        // counts as a failed delete.
                        if (_files.FileExists(backupPath)) { throw new System.IO.IOException("清理后材料仍然存在。"); }
                        cleared.Add(file.BackupRelativePath!);
                    }
                }
                catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    pendingManual.Add(file.BackupRelativePath! + "（删除失败：" + ex.GetType().Name + "）");
                }
            }
            foreach (var file in record.Files)
            {
                var stagingPath = StagingPath(file.Path, transactionId);
                if (_files.FileExists(stagingPath))
                {
                    // A staging file counts as cleared only if DeleteStagingIfSafe reports a
                    // delete and the file is really gone.
                    if (DeleteStagingIfSafe(file.Path, stagingPath, file.OriginalSha256, file.ExpectedNewSha256, record.ContainsSecret).Deleted && !_files.FileExists(stagingPath)) { cleared.Add(stagingPath); } else { pendingManual.Add(stagingPath); }
                }
            }
        }
        else
        {
            // Without deletion, the backups are listed for manual handling and the transaction
            // still closes below.
            pendingManual.AddRange(record.Files.Where(file => file.BackupRelativePath is not null).Select(file => file.BackupRelativePath!));
        }

        // With deletion requested, any leftover item keeps the transaction open, and nothing is
        // saved to the journal.
        if (deleteSecretMaterials && pendingManual.Count > 0)
        {
            return new SafeAbandonResult(false,
                "清理未完成：事务保持未完成，目标占用与剩余材料保留。",
                cleared, pendingManual);
        }

        // Closing means saving the record as Cancelled; IsOpen treats Cancelled as closed, so the
        // targets are no longer blocked.
        var closed = TrySave(record.WithPhase(TransactionPhase.Cancelled), out var saveReason);
        var noteBase = "事务 " + transactionId + " 已按明确安全放弃关闭；不写入新配置值，也不覆盖外部新内容。删除本地文件不等于服务端撤销 Key。";
        // If the Cancelled save fails, the result reports not closed, while the files already
        // deleted stay listed as cleared.
        var note = closed ? noteBase : "事务关闭记录未能持久化（" + saveReason + "）：按未完成状态保留。";

        return new SafeAbandonResult(closed, note, cleared, pendingManual);
    }

    /// <summary>事务内暂存文件路径。</summary>
    public static string StagingPath(string targetPath, string transactionId) =>
        targetPath + StageInfix + transactionId;

    /// <summary>
    /// The target is checked first, then staging, both against the expected root. The reason names
    /// whichever side failed, and stays empty on success.
    /// </summary>
    private bool TryCheckPhysicalPaths(string targetPath, string stagingPath, out string chineseReason)
    {
        var targetCheck = _pathGuard.Inspect(targetPath, _expectedRoot);
        if (!targetCheck.Ok)
        {
            chineseReason = "物理路径复核失败（目标）：" + targetCheck.ChineseMessage;
            return false;
        }
        var stagingCheck = _pathGuard.Inspect(stagingPath, _expectedRoot);
        if (!stagingCheck.Ok)
        {
            chineseReason = "物理路径复核失败（暂存）：" + stagingCheck.ChineseMessage;
            return false;
        }
        chineseReason = string.Empty;
        return true;
    }

    /// <summary>
    /// GuardRejected is true for any non-empty GuardReason, which includes the hash-mismatch case.
    /// A failed delete leaves GuardReason empty, so it does not count as a rejection.
    /// </summary>
    private sealed record StagingCleanup(bool Deleted, string GuardReason, string ChineseNote)
    {
        public bool GuardRejected => GuardReason.Length > 0;
    }

    /// <summary>
    /// Deletes a staging file only after it exists, passes the secret-path check for secret
    /// records, passes both physical path checks, and hashes to one of the given values. Each
    /// refusal keeps the file.
    /// </summary>
    private StagingCleanup DeleteStagingIfSafe(string targetPath, string stagingPath, string expectedHash, string? alternativeHash = null, bool containsSecret = false)
    {
        if (!_files.FileExists(stagingPath))
        {
            return new StagingCleanup(false, string.Empty, "暂存文件不存在，无需清理。");
        }
        if (containsSecret && !_materials.IsSafeSecretPath(stagingPath, out var secretPathReason))
        {
            return new StagingCleanup(false, secretPathReason, secretPathReason + "；已保留暂存文件与恢复材料，未删除任何字节。");
        }
        if (!TryCheckPhysicalPaths(targetPath, stagingPath, out var pathReason))
        {
            return new StagingCleanup(false, pathReason, pathReason + "；已保留暂存文件与恢复材料，未删除任何字节。");
        }
        try
        {
            var current = RecoveryMaterialStore.Sha256(_files.ReadAllBytes(stagingPath));
            // alternativeHash defaults to null; then only expectedHash can match.
            if (!string.Equals(current, expectedHash, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(current, alternativeHash, StringComparison.OrdinalIgnoreCase))
            {
                return new StagingCleanup(false, "暂存材料归属无法确认。", "暂存哈希不匹配：已保留，未删除。");
            }

            _files.DeleteFile(stagingPath);
            return new StagingCleanup(true, string.Empty, "已删除本事务暂存文件。");
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return new StagingCleanup(false, string.Empty, "暂存文件删除失败（" + ex.GetType().Name + "）；已保留以便恢复。");
        }
    }

    /// <summary>事务是否仍处于未完成状态。</summary>
    public static bool IsOpen(TransactionPhase phase) => phase is
        TransactionPhase.Prepared or
        TransactionPhase.Applying or
        TransactionPhase.RecoveryRequired or
        TransactionPhase.UserActionRequired;

    /// <summary>
    /// Reads back every planned target and records one outcome each. The out failure holds the
    /// message of the last failing target, or stays empty if all pass.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<JournalFileOutcome> BuildReadBackOutcomes(ConfigApplyRequest request, out string failure)
    {
        var outcomes = new System.Collections.Generic.List<JournalFileOutcome>();
        failure = string.Empty;

        foreach (var planned in request.Writes)
        {
            if (!_files.FileExists(planned.Path))
            {
                outcomes.Add(new JournalFileOutcome(planned.Path, FileState.Unknown, null, "写入后目标不存在。"));
                failure = "写入后目标不存在：" + planned.Path;
                continue;
            }
            byte[] bytes;
            string hash;
            string text;
            try
            {
                bytes = _files.ReadAllBytes(planned.Path);
                hash = RecoveryMaterialStore.Sha256(bytes);
                // Validators receive the bytes decoded as UTF-8, and only after the hash has
                // matched.
                text = Encoding.UTF8.GetString(bytes);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                outcomes.Add(new JournalFileOutcome(planned.Path, FileState.IoError, null, "读回失败：" + ex.GetType().Name));
                failure = "读回失败：" + planned.Path;
                continue;
            }

            // A hash mismatch skips the validator for that file.
            if (!string.Equals(hash, planned.ExpectedNewSha256, StringComparison.OrdinalIgnoreCase))
            {
                outcomes.Add(new JournalFileOutcome(planned.Path, FileState.Unknown, hash, "读回哈希与预期新哈希不一致。"));
                failure = "读回哈希不一致：" + planned.Path;
                continue;
            }

            if (request.Validator is not null)
            {
                var validation = request.Validator.Validate(planned.Path, text);
                if (!validation.Ok)
                {
                    outcomes.Add(new JournalFileOutcome(planned.Path, FileState.Unknown, hash, validation.ChineseMessage));
                    failure = validation.ChineseMessage;
                    continue;
                }
            }

            // OutputVerified means the file exists, its hash equals the expected new hash, and any
            // validator accepted its content.
            outcomes.Add(new JournalFileOutcome(planned.Path, FileState.OutputVerified, hash, "读回一致。"));
        }

        return outcomes;
    }

    /// <summary>
    /// Only I/O, access and not-supported exceptions become false, with the exception type name as
    /// the reason; any other exception reaches the caller.
    /// </summary>
    private bool TrySave(TransactionJournalRecord record, out string chineseReason)
    {
        try
        {
            _journal.Save(record);
            chineseReason = string.Empty;
            return true;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.NotSupportedException)
        {
            chineseReason = ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Both paths are made fully qualified and compared case-insensitively, the same rule
    /// IsTargetBlocked uses.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
}
