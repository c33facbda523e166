/*
 * Synthetic secret values for fixtures, plus a prefix check that tests use to confirm that only
 * fixture keys appear in their inputs.
 */
namespace PelteRex.Fixtures;

/// <summary>
/// 夹具专用假密钥样本：合成值，除 <see cref="Short"/> 外均以无害前缀 <c>sk-mock</c> 开头，
/// 用于驱动每项功能自己的秘密输入。
/// </summary>
public static class FakeSecrets
{
    public const string Alpha = "sk-mock-alpha-7f3c1d7b5e2a4c6f8b0d1e3a5c7f9b2d";
    public const string Short = "mock1234";
    public const string SpecialCharacters = "sk-mock+A/B?C=D\"E\\F G";
    public const string OtherProvider = "sk-mock-other-2b1a9c8d7e6f5a4b3c2d1e0f9a8b7c6d";

    /// <summary>
    /// A new array is built on each read, so callers cannot change the shared set. Short lacks the
    /// sk-mock prefix, so IsObviouslyFake returns false for it.
    /// </summary>
    public static IReadOnlyList<string> All => new[]
    {
        Alpha, Short, SpecialCharacters, OtherProvider,
    };

    /// <summary>是否为夹具密钥（用于确认测试从未使用真实密钥）。</summary>
    public static bool IsObviouslyFake(string value)
        => value is not null && value.StartsWith("sk-mock", StringComparison.Ordinal);
}
