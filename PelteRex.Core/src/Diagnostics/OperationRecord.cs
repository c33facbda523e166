namespace PelteRex.Core.Diagnostics;

/// <summary>诊断导出中的一条操作记录：做了什么、对哪个目标、结果如何。</summary>
public sealed record OperationRecord(DateTimeOffset Timestamp, string Action, string Target, string Outcome)
{
    /// <summary>以当前本机时间记下一条操作。</summary>
    public static OperationRecord From(string action, string target, string outcome) =>
        new(DateTimeOffset.Now, action, target, outcome);
}
