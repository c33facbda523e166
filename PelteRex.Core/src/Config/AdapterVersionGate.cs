/*
 * Decides whether a target version and Windows architecture fall inside an adapter binding's
 * frozen version range. It denies with a reason at the first failed check: the range is present,
 * parsable and not inverted; the target version is present and parsable; the architecture is
 * bound, known and matching; and finally the version is within the range. An allowed result only
 * clears this gate and grants nothing else.
 */
namespace PelteRex.Core.Config;

public sealed record VersionGateResult(bool Allowed, string ChineseReason);

public static class AdapterVersionGate
{
    public static VersionGateResult Evaluate(
        AdapterBinding binding,
        string targetVersion,
        string targetArchitecture)
    {
        ArgumentNullException.ThrowIfNull(binding);

        if (string.IsNullOrWhiteSpace(binding.VersionMinimum) || string.IsNullOrWhiteSpace(binding.VersionMaximum))
            return Denied("适配器版本区间未冻结：不得据此写入。");
        if (!Version.TryParse(binding.VersionMinimum.Trim(), out var minVersion)
            || !Version.TryParse(binding.VersionMaximum.Trim(), out var maxVersion))
            return Denied($"适配器版本区间无法解析：[{binding.VersionMinimum}..{binding.VersionMaximum}]。");
        // An inverted range is rejected up front, so the caller gets a distinct reason instead of
        // a plain out-of-range denial.
        if (minVersion > maxVersion) return Denied("适配器版本区间倒置：不得据此写入。");

        if (string.IsNullOrWhiteSpace(targetVersion)) return Denied("目标版本未知：未知版本不盲写。");
        if (!Version.TryParse(targetVersion.Trim(), out var target))
            return Denied($"目标版本无法解析为版本号：{targetVersion.Trim()}。");

        if (string.IsNullOrWhiteSpace(binding.WindowsArchitecture))
            return Denied("适配器未绑定 Windows 架构：不得据此写入。");
        if (string.IsNullOrWhiteSpace(targetArchitecture))
            return Denied("目标 Windows 架构未知：不得据此写入。");
        // The match is trimmed and case-insensitive, so a binding of "x64" matches a target of "
        // X64 ".
        if (!string.Equals(binding.WindowsArchitecture.Trim(), targetArchitecture.Trim(), StringComparison.OrdinalIgnoreCase))
            return Denied($"架构不符：适配器绑定 {binding.WindowsArchitecture.Trim()}，目标 {targetArchitecture.Trim()}。");

        // Both bounds are inclusive: with [1.2.0..1.4.9], 1.4.9 passes and 1.5.0 is denied.
        if (target < minVersion || target > maxVersion)
            return Denied($"版本 {target} 不在冻结区间 [{minVersion}..{maxVersion}] 内。");

        return new VersionGateResult(true,
            $"版本 {target} 与架构 {targetArchitecture.Trim()} 落在适配器冻结绑定 [{minVersion}..{maxVersion}] / {binding.WindowsArchitecture.Trim()} 内；真实写入仍受适配器证据状态与其余门槛约束。");
    }

    private static VersionGateResult Denied(string reason) => new(false, reason);
}
