/*
 * Declaration order gives the values, from Trace as 0 to Error as 3.
 */
namespace PelteRex.Core.Diagnostics;

/// <summary>日志级别，由低到高。</summary>
public enum LogLevel
{
    Trace,
    Info,
    Warning,
    Error
}
