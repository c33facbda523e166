namespace PelteRex.Core.Media;

/// <summary>
/// 授权介质身份核查的结论。只有三个确认值放行新动作（见 <see cref="RestrictedActionGate"/>）；
/// 默认值 <see cref="Ambiguous"/> 不放行。
/// </summary>
public enum MediaIdentityOutcome
{
    /// <summary>身份无法确认：标识缺失、冲突或异常桥接。</summary>
    Ambiguous,

    /// <summary>未检测到原授权 U 盘。</summary>
    Absent,

    /// <summary>原授权介质已确认。</summary>
    ConfirmedOriginal,

    /// <summary>仅盘符/接口/主机变化，介质标识仍确认。</summary>
    LocationChangeIdConfirmed,

    /// <summary>商家交付的合法替换盘已确认。</summary>
    ConfirmedAuthorizedReplacement,

    /// <summary>复制件：介质哈希与授权记录不符。</summary>
    UnauthorizedCopyHashMismatch,

    /// <summary>异介质映像：多项标识严重不符。</summary>
    UnauthorizedCopySevereQuorum
}
