/*
 * Builds an anonymous document from log entries and operation records, passing every message,
 * field and operation text through the masker. It serialises the document as indented JSON and
 * masks the whole text once more. The result is written as a new UTF-8 file whose name joins the
 * export time with a random GUID. Only the caller's secret list decides what is masked.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using PelteRex.Core.Secrets;

namespace PelteRex.Core.Diagnostics;

/// <summary>一次诊断导出的结果：写出的文件。</summary>
public sealed record DiagnosticsExportResult(string Path);

/// <summary>
/// 把日志条目与操作记录导出为一份 JSON 诊断文件。每个已知秘密（原文及其 JSON 转义、URL 编码形态）
/// 在写出前都被替换为掩码。
/// </summary>
public static class DiagnosticsExporter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };

    /// <summary>在诊断目录下写出一份新文件（目录不存在时创建），不覆盖已有文件。</summary>
    public static DiagnosticsExportResult Export(
        string diagnosticsDirectory,
        IEnumerable<LogEntry> entries,
        IEnumerable<OperationRecord> operations,
        IEnumerable<string> secrets)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticsDirectory);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(secrets);

        // The secrets are read once into a list, so every masking call sees the same secrets.
        var known = secrets.ToList();
        string Clean(string value) => SecretMasker.Redact(value, known);

        // One timestamp feeds both the document and the file name, so the two agree.
        var exportedAt = DateTimeOffset.Now;
        // ToList evaluates the projections here, so each field is masked before serialising.
        var document = new
        {
            format = "PelteRex-diagnostics",
            exportedAt = exportedAt.ToString("O"),
            entries = entries.Select(entry => new
            {
                timestamp = entry.Timestamp.ToString("O"),
                level = entry.Level.ToString(),
                levelText = entry.LevelText,
                message = Clean(entry.Message),
                fields = CleanFields(entry.Fields, known)
            }).ToList(),
            operations = operations.Select(operation => new
            {
                timestamp = operation.Timestamp.ToString("O"),
                action = Clean(operation.Action),
                target = Clean(operation.Target),
                outcome = Clean(operation.Outcome)
            }).ToList()
        };

        // Each field is masked before serialising; the serialised text is masked once more, so a
        // secret whose escaped form only appears after serialising is caught as well.
        var json = Clean(JsonSerializer.Serialize(document, JsonOptions));

        Directory.CreateDirectory(diagnosticsDirectory);
        // The name has only second resolution; the GUID keeps two exports made in the same second
        // apart.
        var path = System.IO.Path.Combine(
            System.IO.Path.GetFullPath(diagnosticsDirectory),
            $"PelteRex-diagnostics-{exportedAt:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
        // CreateNew throws IOException rather than overwrite an existing file. The writer emits
        // UTF-8 without a byte-order mark.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
        {
            writer.Write(json);
        }

        return new DiagnosticsExportResult(path);
    }

    // Keys are masked as well; two keys that mask to the same text keep the later value.
    private static Dictionary<string, string> CleanFields(IReadOnlyDictionary<string, string> fields, IReadOnlyList<string> secrets)
    {
        // Keys are compared ordinally, so names that differ only by case stay separate.
        var cleaned = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in fields)
            cleaned[SecretMasker.Redact(field.Key, secrets)] = SecretMasker.Redact(field.Value, secrets);
        return cleaned;
    }
}
