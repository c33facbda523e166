namespace PelteRex.Core.Media;

/// <summary>
/// 读取当前授权介质（随产品交付的官方 U 盘）的身份。结论交给 <see cref="RestrictedActionGate"/>
/// 与 <see cref="RecoveryAuthorizationPolicy"/>。
/// </summary>
public interface IAuthorizationMediaProbe
{
    Task<MediaIdentityResult> ProbeAsync(CancellationToken cancellationToken = default);
}
