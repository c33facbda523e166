using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;

namespace PelteRex.Fixtures;

/// <summary>
/// 隔离夹具世界实例：场景、根目录、路径集合、两个虚拟 Agent、
/// 媒体身份、事务日志记录、基线哈希、事实表与秘密文件角色。
/// </summary>
public sealed record FixtureInstance(
    FixtureScenario Scenario,
    string Root,
    PelteRexPaths Paths,
    MockAgent Agent,
    MockAgent? SecondaryAgent,
    MediaIdentityResult MediaIdentity,
    TransactionJournalRecord? Journal,
    string BaselineSha256,
    IReadOnlyDictionary<string, string> Facts,
    IReadOnlyDictionary<string, SecretFileRole> SecretFiles)
{
    /// <summary>当前测试配置路径。</summary>
    public string PrimaryConfigPath => Agent.ConfigPath;

    /// <summary>当前测试配置 SHA256。</summary>
    public string CurrentSha256 => Agent.CurrentSha256();
}

/// <summary>秘密文件角色：允许携带秘密的位置，或必须只出现脱敏形态的位置。</summary>
public enum SecretFileRole { AllowedSecretBearing, MustNotContainSecret }
