/*
 * Folds per-file journal outcomes into one transaction phase, with a Chinese message and flags
 * saying whether a write or a restore may be reported as done. Checks run in a fixed priority:
 * journal confirmability and uncertain files first, then external conflicts, then completion for
 * the record's direction. So a single IoError outranks any number of verified files. The success
 * flags are set only when every file is verified and the record reports its result as durable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRex.Core.Transactions;

public sealed record AggregateResult(TransactionPhase Phase,string ChineseText,IReadOnlyList<JournalFileOutcome> Conflicts,bool MayReportConfigWritten,bool MayReportConfigRestored)
{
    public IReadOnlyList<JournalFileOutcome> UncertainFiles { get; init; } = Array.Empty<JournalFileOutcome>();
    /// <summary>
    /// Any phase not listed here falls to the Cancelled label.
    /// </summary>
    public string PhaseText => Phase switch { TransactionPhase.Prepared => "已准备（PREPARED）",TransactionPhase.Applying => "写入中（APPLYING）",TransactionPhase.Committed => "已提交（COMMITTED）",TransactionPhase.RecoveryRequired => "需要恢复（RECOVERY_REQUIRED）",TransactionPhase.PartialConflict => "部分冲突（PARTIAL_CONFLICT）",TransactionPhase.ConfigRestored => "已恢复（CONFIG_RESTORED）",TransactionPhase.UserActionRequired => "需要用户处理（USER_ACTION_REQUIRED）",_ => "已取消（CANCELLED）"};
}

public static class TransactionAggregator
{
    public static AggregateResult Aggregate(TransactionJournalRecord record,IReadOnlyList<JournalFileOutcome> files,bool journalConfirmable)
    {
        ArgumentNullException.ThrowIfNull(record); ArgumentNullException.ThrowIfNull(files);
        var uncertain=files.Where(file=>file.State is FileState.IoError or FileState.Unknown).ToList();
        var conflicts=files.Where(file=>file.State is FileState.ExternalConflict).ToList();
        // An unconfirmable journal forces RecoveryRequired even with no uncertain files, and the
        // message picks between the two causes by journalConfirmable alone.
        if(!journalConfirmable||uncertain.Count>0)
        {
            string text=journalConfirmable?"存在状态未知或 I/O 失败的文件：保持 RECOVERY_REQUIRED，并保留冲突文件列表。":"事务日志不可确认：保持 RECOVERY_REQUIRED，保留恢复材料，不报告写入或恢复完成。";
            return new AggregateResult(TransactionPhase.RecoveryRequired,text,conflicts,false,false){UncertainFiles=uncertain};
        }
        if(conflicts.Count>0)return new AggregateResult(TransactionPhase.PartialConflict,"存在外部新内容：不覆盖，逐文件记录状态，事务为 PARTIAL_CONFLICT。",conflicts,false,false);
        if(record.Direction==TransactionDirection.Restore)
        {
            // NoChangeNeeded counts as restored, so an empty file list also passes All and reaches
            // ConfigRestored if the restore record is durable.
            bool allRestored=files.All(file=>file.State is FileState.RestoredVerified or FileState.BaselineVerified or FileState.NoChangeNeeded);
            if(allRestored&&record.RestoreRecordDurable)return new AggregateResult(TransactionPhase.ConfigRestored,"全部受管目标已验证回到基线字节或 ABSENT，且恢复记录已持久化：CONFIG_RESTORED。",conflicts,false,true);
            // When every file is restored but the record is not yet durable, the record's current
            // phase is kept rather than a new one being set.
            return new AggregateResult(allRestored?record.Phase:TransactionPhase.Applying,allRestored?"所有文件已回到基线，但恢复记录尚未持久化：不报告 CONFIG_RESTORED。":"恢复尚未覆盖全部受管目标：不报告 CONFIG_RESTORED。",conflicts,false,false);
        }
        bool allVerified=files.All(file=>file.State==FileState.OutputVerified);
        if(allVerified&&record.CommitDurable)return new AggregateResult(TransactionPhase.Committed,"全部目标写入并读回通过，且提交结果已持久化：CONFIG_WRITTEN。",conflicts,true,false);
        // Example: with 3 files of which 1 is OutputVerified, the result is Applying; with none
        // verified it is Prepared; with all verified but CommitDurable false it is Applying with
        // the not-persisted message.
        return new AggregateResult(files.Any(file=>file.State==FileState.OutputVerified)?TransactionPhase.Applying:TransactionPhase.Prepared,allVerified?"全部写入读回通过，但提交结果未持久化：不报告 CONFIG_WRITTEN。":"仍有目标文件未确认为本事务输出：保持写入中/已准备。",conflicts,false,false);
    }
}
