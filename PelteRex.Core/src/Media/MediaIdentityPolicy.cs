/*
 * Maps a media identity outcome to two kinds of decisions, each carrying a reason code and a
 * Chinese user message. RestrictedActionGate rules on new downloads and configuration writes from
 * the outcome alone. RecoveryAuthorizationPolicy combines the outcome with whether a transaction
 * is open and whether a live session already confirmed the original media. It then sets which
 * recovery steps may write.
 */
namespace PelteRex.Core.Media;

/// <summary>
/// Media identity, recovery authorization, and new-action gates.
/// </summary>
public sealed record MediaIdentityResult(MediaIdentityOutcome Outcome, string Evidence, string ChineseMessage, string ObservedDate)
{
    /// <summary>
    /// Of the outcomes named here, only these three allow new actions. RecoveryAuthorizationPolicy
    /// also uses them to pick writable recovery.
    /// </summary>
    public bool IsAuthorizedMedia => Outcome is MediaIdentityOutcome.ConfirmedOriginal
        or MediaIdentityOutcome.LocationChangeIdConfirmed or MediaIdentityOutcome.ConfirmedAuthorizedReplacement;

    /// <summary>
    /// These two outcomes are disjoint from IsAuthorizedMedia. Outcomes in neither set, such as
    /// Absent or Ambiguous, are treated as unconfirmed rather than as copies.
    /// </summary>
    public bool IsKnownUnauthorizedCopy => Outcome is MediaIdentityOutcome.UnauthorizedCopyHashMismatch
        or MediaIdentityOutcome.UnauthorizedCopySevereQuorum;
}

/// <summary>
/// Gate decision for NEW actions (download, configuration write).
/// </summary>
public sealed record RestrictedActionDecision(bool Allowed, string ReasonCode, string ChineseMessage)
{
    /// <summary>
    /// Every allow decision gets the same reason code; only the message tells the three allowed
    /// outcomes apart.
    /// </summary>
    public static RestrictedActionDecision Allow(string message) => new(true, "ALLOW", message);
}

public static class RestrictedActionGate
{
    public static RestrictedActionDecision DecideForNewActions(MediaIdentityResult identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Absent and Ambiguous both get the softer DenyAmbiguous code. They say how to proceed but
        // do not claim the media is a copy.
        switch (identity.Outcome)
        {
            case MediaIdentityOutcome.ConfirmedOriginal:
                return RestrictedActionDecision.Allow("原授权介质已确认，可以继续。");
            case MediaIdentityOutcome.LocationChangeIdConfirmed:
                return RestrictedActionDecision.Allow("仅盘符/接口/主机变化，介质标识仍确认，可以继续。");
            case MediaIdentityOutcome.ConfirmedAuthorizedReplacement:
                return RestrictedActionDecision.Allow("合法替换盘已确认，按相同授权规则继续。");
            case MediaIdentityOutcome.Absent:
                return new RestrictedActionDecision(false, DenyAmbiguous,
                    "未检测到原授权 U 盘：请插入随产品交付的原授权 U 盘。PelteRex 现在只做只读检查，不开始新的下载或配置写入。");
            case MediaIdentityOutcome.Ambiguous:
                return new RestrictedActionDecision(false, DenyAmbiguous,
                    "无法确认原授权 U 盘身份（标识缺失、冲突或异常桥接）：PelteRex 现在只提供检测与售后说明，不开始新的下载或配置写入，也不会删除电脑上已经配置好的其他 Agent。");
            // Every outcome not listed above ends here, so both copy outcomes and any other value
            // get the firm DenyCopy code.
            default:
                return new RestrictedActionDecision(false, DenyCopy,
                    "检测到复制件或异介质映像：PelteRex 只在原销售/授权 U 盘上使用。请使用原盘；售后由商家直接发送新 U 盘。");
        }
    }

    /// <summary>Reason codes: ambiguous wording for non-authorized/absent,
    /// firm wording for known copies.</summary>
    public const string DenyAmbiguous = "DENY_NEW_ACTIONS_SUPPORT";
    public const string DenyCopy = "DENY";
    public const string AllowConfirmed = "ALLOW";
    public const string AllowLocationChange = "ALLOW_IF_ID_CONFIRMED";
}

public sealed record RecoveryDecision(
    RecoveryMode Mode,
    bool MayWriteRecovery,
    bool MaySafeAbandon,
    bool MayCloseTransaction,
    bool MayResumeApply,
    bool MayModifyCommittedTargets,
    string ReasonCode,
    string ChineseMessage);

public static class RecoveryAuthorizationPolicy
{
    /// <summary>
    /// Decide recovery capabilities from identity evidence and transaction state.
    /// Known copies never unlock mutating recovery.
    /// </summary>
    public static RecoveryDecision Decide(MediaIdentityResult identity, bool hasOpenTransaction,
        bool liveSessionConfirmedOriginalMedia)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Checked first, so with no open transaction every flag is false whatever the identity is.
        if (!hasOpenTransaction)
        {
            return new RecoveryDecision(RecoveryMode.NoOpenTransaction, false, false, false, false, false,
                "NO_OPEN_TRANSACTION", "没有未完成事务。");
        }

        // Runs before the live-session check, so an earlier confirmation in the session cannot
        // unlock recovery on a known copy.
        if (identity.IsKnownUnauthorizedCopy)
        {
            return new RecoveryDecision(RecoveryMode.DenyAllMutatingRecovery, false, false, false, false, false,
                "DENY_ALL_MUTATING_RECOVERY",
                "当前介质是确认的复制件或异介质映像：不得作为恢复解锁材料，禁止一切有写入的恢复；保留恢复材料与占用。");
        }

        if (identity.IsAuthorizedMedia)
        {
            // Recovery may write, abandon or close, but it may never resume applying values or
            // touch committed targets.
            return new RecoveryDecision(RecoveryMode.WritableRecovery, true, true, true, false, false,
                "RECOVERY_WRITABLE_WITH_CONFIRMED_MEDIA",
                "原授权介质（或合法替换盘）已确认：可按日志、备份、现状与哈希校验执行有写入的恢复，或经用户明确同意安全放弃；不得应用新的配置值，也不得修改已 COMMITTED 目标。");
        }

        // Reached only for unconfirmed, non-copy outcomes. For example, Ambiguous with an open
        // transaction and this flag true gives the rollback-only mode. The flags match the
        // writable mode; only Mode, the code and the message differ.
        if (liveSessionConfirmedOriginalMedia)
        {
            return new RecoveryDecision(RecoveryMode.RollbackOnlyLiveSession, true, true, true, false, false,
                "ROLLBACK_ONLY_VALIDATED_EXISTING_TRANSACTION_OR_SAFE_ABANDON",
                "同一 PelteRex 存活会话此前已确认原授权介质：只可对该会话已接管的同一本机当前用户事务执行经校验的回滚，或在用户明确同意后果后安全放弃；不得恢复应用新的配置值。");
        }

        // With the same Ambiguous outcome but no live-session confirmation, the transaction stays
        // open and every capability flag is false.
        return new RecoveryDecision(RecoveryMode.ReadOnlyRecoveryRequired, false, false, false, false, false,
            "READ_ONLY_RECOVERY_REQUIRED_UNTIL_AUTHORIZED_MEDIA",
            "冷启动或重启后身份未确认：只读检查并保持 RECOVERY_REQUIRED，不开始新的下载或配置写入，不关闭事务、不删除恢复材料；确认原授权介质或合法替换盘后再由用户明确选择恢复或安全放弃。");
    }
}
