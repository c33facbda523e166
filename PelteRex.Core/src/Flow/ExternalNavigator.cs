namespace PelteRex.Core.Flow;

/// <summary>
/// External navigation seam. The shipped implementation never launches a browser.
/// </summary>
public interface IExternalNavigator
{
    NavigatorDecision Open(string url, bool userClickedExplicitly);
}

public sealed record NavigatorDecision(bool Opened, string ReasonCode, string ChineseMessage);

/// <summary>
/// Copy-only external actions: no process start, and therefore no reachable network path.
/// </summary>
public sealed class BlockedExternalNavigator : IExternalNavigator
{
    public const string BlockedReason = "本阶段未启用「打开链接」动作：只展示与复制链接，不发起任何网络访问。";

    public NavigatorDecision Open(string url, bool userClickedExplicitly)
    {
        // A null or blank URL throws before any decision is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        // Opened is always false; an explicit click changes only the reason code.
        if (!userClickedExplicitly)
            return new NavigatorDecision(false, "REQUIRE_EXPLICIT_CLICK", "打开外部链接必须由用户明确点击。");
        return new NavigatorDecision(false, "BLOCKED_THIS_PHASE", BlockedReason);
    }

    /// <summary>
    /// The navigator holds no state, so one shared instance is enough.
    /// </summary>
    public static readonly BlockedExternalNavigator Instance = new();
}
