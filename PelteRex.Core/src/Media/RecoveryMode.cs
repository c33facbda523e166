namespace PelteRex.Core.Media;

/// <summary>未完成事务的恢复方式，由 <see cref="RecoveryAuthorizationPolicy"/> 决定。</summary>
public enum RecoveryMode
{
    /// <summary>没有未完成事务。</summary>
    NoOpenTransaction,

    /// <summary>确认的复制件：禁止一切有写入的恢复。</summary>
    DenyAllMutatingRecovery,

    /// <summary>授权介质已确认：可做有写入的恢复或安全放弃。</summary>
    WritableRecovery,

    /// <summary>同一存活会话此前已确认原授权介质：只可回滚或安全放弃。</summary>
    RollbackOnlyLiveSession,

    /// <summary>身份未确认：只读检查，保持待恢复。</summary>
    ReadOnlyRecoveryRequired
}
