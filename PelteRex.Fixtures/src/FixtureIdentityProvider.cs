/*
 * Stands in for file identity capture and comparison. Volume and index are fixed strings, and a
 * match depends only on the switch, whether the file exists, and the hash.
 */
using PelteRex.Core.Download;

namespace PelteRex.Fixtures;

/// <summary>夹具：文件身份提供方，可强制身份不一致以模拟文件被调换。</summary>
public sealed class FixtureIdentityProvider : IFileIdentityProvider
{
    /// <summary>是否强制身份比较失败（模拟文件被调换）。</summary>
    public bool ForceMismatch { get; set; }

    public string MismatchReason { get; set; } = "夹具：文件身份已变化。";

    public VerifiedFileIdentity Capture(string path, string sha256, TrustBasis trust)
    {
        // A missing file gives a size of 0 instead of throwing.
        long size = File.Exists(path) ? new FileInfo(path).Length : 0L;
        return new VerifiedFileIdentity(path, sha256, "VOL:FIXTURE", "IDX:FIXTURE", size, trust);
    }

    public bool Matches(VerifiedFileIdentity identity, string currentSha256, out string chineseReason)
    {
        // Checks run in order: the forced switch first, then existence, then a case-insensitive
        // hash comparison. For example, a stored ABC12 matches a current abc12.
        if (ForceMismatch) { chineseReason = MismatchReason; return false; }
        if (!File.Exists(identity.Path)) { chineseReason = "文件已不存在。"; return false; }
        if (!string.Equals(identity.Sha256, currentSha256, StringComparison.OrdinalIgnoreCase))
        {
            chineseReason = "文件内容哈希已变化。";
            return false;
        }
        chineseReason = string.Empty;
        return true;
    }
}
