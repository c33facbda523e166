/*
 * Builds log entries with secrets masked and fans them out to sinks. ChineseLog.Write masks the
 * message and each field value using secrets from its provider, stamps the entry with local time,
 * and hands one LogEntry object to each sink in list order. FileLogSink formats the entry as one
 * text line and masks it again against its own provider before appending it to disk.
 * InMemoryLogSink keeps entries for later inspection.
 */
using PelteRex.Core.Secrets;

namespace PelteRex.Core.Diagnostics;

/// <summary>A single chinese log entry. Every entry is redacted before being sent to sinks.</summary>
public sealed record LogEntry(
    DateTimeOffset Timestamp,
    LogLevel Level,
    string Message,
    IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// Produces the timestamp (to the second, without offset), a bracketed level label, the
    /// message, then ' | key=value' for each field in the dictionary's enumeration order. With no
    /// secret, the line is returned as assembled.
    /// </summary>
    public string ToChineseLine(string? secret = null)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
        builder.Append(" [");
        builder.Append(LevelText);
        builder.Append("] ");
        builder.Append(Message);
        foreach (var field in Fields)
        {
            builder.Append(" | ");
            builder.Append(field.Key);
            builder.Append('=');
            builder.Append(field.Value);
        }
        var line = builder.ToString();
        // When secret is given, the whole assembled line is redacted, including field keys as
        // well as values.
        return secret is null ? line : SecretMasker.Redact(line, [secret]);
    }

    /// <summary>
    /// Trace, and any other value not listed, falls to the default label.
    /// </summary>
    public string LevelText => Level switch
    {
        LogLevel.Info => "信息",
        LogLevel.Warning => "警告",
        LogLevel.Error => "错误",
        _ => "诊断"
    };
}

public sealed class InMemoryLogSink : ILogSink
{
    /// <summary>
    /// Guarded by locking the list itself; the getter and Write take the same lock.
    /// </summary>
    private readonly List<LogEntry> _entries = new();

    public IReadOnlyList<LogEntry> Entries
    {
        get
        {
            lock (_entries)
            {
                // Returns a copy, so callers can enumerate it while other threads keep writing.
                return _entries.ToArray();
            }
        }
    }

    public void Write(LogEntry entry)
    {
        lock (_entries)
        {
            _entries.Add(entry);
        }
    }
}

public sealed class FileLogSink : ILogSink
{
    private readonly string _path;
    private readonly Func<IEnumerable<string>> _secretProvider;
    private readonly object _gate = new();

    public FileLogSink(string path, Func<IEnumerable<string>>? secretProvider = null)
    {
        _path = path;
        // A null provider becomes one that yields nothing, so Redact receives an empty list.
        _secretProvider = secretProvider ?? (() => Array.Empty<string>());
        // Creates the containing folder up front; a bare file name has no folder and is left
        // alone.
        var folder = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
    }

    public string Path => _path;

    public void Write(LogEntry entry)
    {
        // Secrets are read on every write, so a change in the provider applies from the next entry
        // on.
        var secrets = _secretProvider().ToList();
        var line = entry.ToChineseLine();
        // This second pass uses the sink's own secrets and covers the whole line, including field
        // keys, which ChineseLog.Write copies without masking.
        line = SecretMasker.Redact(line, secrets);
        // Formatting and masking run outside the lock; only the append is serialized, and only
        // among writes through this instance.
        lock (_gate)
        {
            // Appends UTF-8 without a byte order mark.
            File.AppendAllText(_path, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }
    }
}

/// <summary>Composite logger that fans out to sinks while ensuring the redactor sees every entry's secret snapshot.</summary>
public sealed class ChineseLog
{
    private readonly List<ILogSink> _sinks;
    private readonly Func<IEnumerable<string>> _secretProvider;

    public ChineseLog(IEnumerable<ILogSink> sinks, Func<IEnumerable<string>>? secretProvider = null)
    {
        _sinks = sinks.ToList();
        _secretProvider = secretProvider ?? (() => Array.Empty<string>());
    }

    /// <summary>
    /// With no sinks, entries are still built and masked, then go nowhere.
    /// </summary>
    public static ChineseLog CreateNull() => new(Array.Empty<ILogSink>());

    public void Info(string message, IReadOnlyDictionary<string, string>? fields = null) =>
        Write(LogLevel.Info, message, fields);

    public void Warn(string message, IReadOnlyDictionary<string, string>? fields = null) =>
        Write(LogLevel.Warning, message, fields);

    public void Error(string message, IReadOnlyDictionary<string, string>? fields = null) =>
        Write(LogLevel.Error, message, fields);

    public void Trace(string message, IReadOnlyDictionary<string, string>? fields = null) =>
        Write(LogLevel.Trace, message, fields);

    public void Write(LogLevel level, string message, IReadOnlyDictionary<string, string>? fields = null)
    {
        var secretsList = _secretProvider().ToList();
        var cleanMessage = SecretMasker.Redact(message, secretsList);
        var cleanFields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (fields is not null)
        {
            foreach (var field in fields)
            {
                // Each value is masked against a fresh snapshot from the provider, while keys are
                // copied unchanged; a null fields argument gives the entry an empty dictionary
                // rather than null.
                cleanFields[field.Key] = SecretMasker.Redact(field.Value, _secretProvider().ToList());
            }
        }
        var entry = new LogEntry(DateTimeOffset.Now, level, cleanMessage, cleanFields);
        // Every sink receives the same entry instance in the order the sinks were given; an
        // exception from one sink stops delivery to the sinks after it.
        foreach (var sink in _sinks)
        {
            sink.Write(entry);
        }
    }
}
