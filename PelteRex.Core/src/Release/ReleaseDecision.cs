namespace PelteRex.Core.Release;

/// <summary>阶段记录的审计诊断：只指出导致放行必须失败闭合的原因。</summary>
public sealed record ReleaseDecision(bool Allowed, IReadOnlyList<string> Blockers, string ChineseSummary);
