namespace PelteRex.Core.Alpha;

/// <summary>
/// 账号剩余额度（按 Alpha 的展示单位换算后）。Remaining = 原始 quota / quota_per_unit × 汇率。
/// </summary>
public sealed record AlphaAccountBalance(
    decimal Remaining,
    string DisplayUnit,
    decimal RawQuotaRemaining,
    DateTimeOffset ObservedAtUtc);

public sealed record AlphaAccountBalanceResult(bool Succeeded, AlphaAccountBalance? Balance, string ErrorMessage)
{
    public static AlphaAccountBalanceResult Success(AlphaAccountBalance balance) => new(true, balance, string.Empty);

    public static AlphaAccountBalanceResult Failure(string message) => new(false, null, message);
}

/// <summary>
/// 用模型 API Key 查询账号用量的结果。模型 Key 不能读取账号余额，因此只有失败结果，Usage 始终为 null。
/// </summary>
public sealed record AlphaAccountUsageResult(bool Succeeded, AlphaAccountBalance? Usage, string ErrorMessage)
{
    public static AlphaAccountUsageResult Failure(string message) => new(false, null, message);
}
