namespace PelteRex.Core.Diagnostics;

/// <summary>日志去处。收到的条目已由 <see cref="ChineseLog"/> 脱敏。</summary>
public interface ILogSink
{
    void Write(LogEntry entry);
}
