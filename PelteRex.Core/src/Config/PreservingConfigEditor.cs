/*
 * Rewrites chosen fields of a configuration text in place, in either a sectioned key = value
 * format or strict JSON, and leaves every other byte of the text as it was. Both entry points
 * first run ValidateEdits, then locate every target before changing anything. Any failure
 * therefore returns the original text with an error message, so a batch is applied whole or not at
 * all. The JSON path parses three times: a JsonDocument pass checks each path's shape, a second
 * parse scans for duplicate keys, and a Utf8JsonReader pass records the byte span of each target
 * value to splice.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PelteRex.Core.Config;

/// <summary>
/// 文本保留配置编辑：改一个字段不重排用户文件中其他行的注释与布局。
/// 行式 key = value：其他行原样保留，只重写命中的目标行。
/// </summary>
public static class PreservingConfigEditor
{
    /// <summary>行式编辑：匹配 [section] 下 key = ... 的行，保留原缩进并重写为 key = "value"。</summary>
    public static EditResult ApplyLineOriented(string original, IReadOnlyList<FieldEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(edits);

        // Blank input is a failure rather than an exception, and a null original is returned as an
        // empty string.
        if (string.IsNullOrWhiteSpace(original))
        {
            return EditResult.Failure(original ?? string.Empty, "配置内容为空。");
        }

        if (edits.Count == 0)
        {
            return EditResult.Failure(original, "没有字段编辑。");
        }

        var errors = ValidateEdits(edits);
        foreach (var edit in edits)
        {
            // Null edits were already reported by ValidateEdits, hence the null-conditional. A
            // path needs a section and a key, so "port" is rejected while "server.port" is
            // accepted.
            if (edit?.Path is not null && edit.Path.Split('.').Length < 2)
            {
                errors.Add($"行式字段路径必须包含段名与键名：{edit.Path}。");
            }
        }

        if (errors.Count > 0)
        {
            return EditResult.Failure(original, string.Join("；", errors));
        }

        // Splitting on '\n' alone leaves the '\r' of CRLF endings on each line; it is stripped for
        // matching and put back on rewrite, so both line-ending styles survive.
        var lines = original.Split('\n');
        var matchedLines = new List<(FieldEdit Edit, int Index, string Key)>();

        foreach (var edit in edits)
        {
            var parts = edit.Path.Split('.');
            // Everything before the last segment is the section name, compared with the whole
            // bracket header: "a.b.c" looks for key "c" under [a.b].
            var section = string.Join(".", parts[..^1]);
            var key = parts[^1];
            var matchIndex = -1;
            var matchKey = string.Empty;
            // Each edit rescans the text from the top with its own section state. Lines before the
            // first header have no section and never match, because a validated path never yields
            // an empty section.
            string? currentSection = null;

            for (var index = 0; index < lines.Length; index++)
            {
                var line = StripLineEnding(lines[index]);
                var trimmedLine = line.Trim();
                // Lines starting with '#' are skipped, so a commented-out key is never taken as
                // the target.
                if (trimmedLine.Length == 0 || trimmedLine.StartsWith('#'))
                {
                    continue;
                }

                // A header replaces the current section, and its inner text is trimmed, so "[
                // server ]" counts as section "server".
                if (trimmedLine.StartsWith('[') && trimmedLine.EndsWith(']'))
                {
                    currentSection = trimmedLine[1..^1].Trim();
                    continue;
                }

                if (!string.Equals(currentSection, section, StringComparison.Ordinal))
                {
                    continue;
                }

                // A line with no '=' or starting with '=' has no key. Only the first '=' splits
                // key from value.
                var equalsIndex = line.IndexOf('=');
                if (equalsIndex <= 0)
                {
                    continue;
                }

                var candidate = line[..equalsIndex].Trim();
                if (string.Equals(candidate, key, StringComparison.Ordinal))
                {
                    // The first matching line in the section wins; later lines with the same key
                    // stay untouched.
                    matchIndex = index;
                    matchKey = candidate;
                    break;
                }
            }

            if (matchIndex < 0)
            {
                return EditResult.Failure(original, $"未找到字段行：{edit.Path}（段 {section}，键 {key}）。");
            }

            matchedLines.Add((edit, matchIndex, matchKey));
        }

        // Edits landing on one line are refused, since the second rewrite would override the
        // first.
        var duplicate = matchedLines
            .GroupBy(item => item.Index)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            return EditResult.Failure(original, $"同一行被多个编辑命中：{string.Join("、", duplicate.Select(item => item.Edit.Path))}。");
        }

        // Writes go to a copy, and only after every edit has found its line, so a missing field
        // leaves nothing half changed.
        var updated = (string[])lines.Clone();
        var appliedPaths = new List<string>();

        foreach (var (edit, index, key) in matchedLines)
        {
            var originalLine = lines[index];
            var hasCr = originalLine.EndsWith('\r');
            var stripped = StripLineEnding(originalLine);
            // The indent is the stripped line's leading whitespace: "  port = 80\r" keeps two
            // spaces and becomes "  port = \"8080\"\r". Everything after the key on that line, a
            // trailing comment included, is replaced by the quoted value.
            var indent = stripped[..^stripped.TrimStart().Length];
            updated[index] = $"{indent}{key} = \"{EscapeLineValue(edit.NewValue)}\"" + (hasCr ? "\r" : string.Empty);
            appliedPaths.Add(edit.Path);
        }

        return EditResult.Success(string.Join('\n', updated), appliedPaths);
    }

    /// <summary>
    /// JSON 编辑：严格解析（拒绝注释、尾随逗号与重复键），把每个点式路径上已有的标量值改写为 JSON 字符串；
    /// 只替换命中值的字节，其他字段、缩进与换行原样保留。任一编辑失败则整批不改。
    /// </summary>
    public static EditResult ApplyJson(string original, IReadOnlyList<FieldEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(edits);

        if (string.IsNullOrWhiteSpace(original))
        {
            return EditResult.Failure(original ?? string.Empty, "配置内容为空。");
        }

        if (edits.Count == 0)
        {
            return EditResult.Failure(original, "没有字段编辑。");
        }

        var errors = ValidateEdits(edits);
        if (errors.Count > 0)
        {
            return EditResult.Failure(original, string.Join("；", errors));
        }

        try
        {
            // Parse with default options throws on comments and trailing commas, which lands in
            // the catch below.
            using var document = JsonDocument.Parse(original);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return EditResult.Failure(original, "JSON 根节点不是对象。");
            }

            foreach (var edit in edits)
            {
                var element = document.RootElement;
                foreach (var segment in edit.Path.Split('.'))
                {
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        return EditResult.Failure(original, $"字段路径经过非对象节点：{edit.Path}。");
                    }

                    if (!element.TryGetProperty(segment, out element))
                    {
                        return EditResult.Failure(original, $"未找到字段：{edit.Path}。");
                    }
                }

                // Strings, numbers, true, false and null may be overwritten; objects and arrays
                // may not, because the replacement is always one JSON string.
                if (element.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    return EditResult.Failure(original, $"字段不是标量值，拒绝整体覆盖：{edit.Path}。");
                }
            }
        }
        catch (JsonException error)
        {
            return EditResult.Failure(original, $"配置不是严格 JSON，拒绝编辑：{error.Message}");
        }

        // JsonDocument accepts repeated keys, so this separate scan rejects them before any span
        // is collected.
        var duplicatePath = FindDuplicatePropertyPath(original);
        if (duplicatePath is not null)
        {
            return EditResult.Failure(original, $"JSON 含重复键 {duplicatePath}：无法确定目标程序读取哪一个，拒绝编辑。");
        }

        // Utf8JsonReader reports byte offsets, so the splice works on UTF-8 bytes; string indices
        // would drift after any multi-byte character.
        var bytes = Encoding.UTF8.GetBytes(original);
        var targets = edits.ToDictionary(edit => edit.Path, edit => edit.NewValue, StringComparer.Ordinal);
        var spans = new List<(int Start, int End, string Value)>();
        var reader = new Utf8JsonReader(bytes);
        // The first Read moves onto the root StartObject, the position CollectValueSpans expects.
        reader.Read();
        CollectValueSpans(ref reader, string.Empty, targets, spans);

        // Spliced back to front so earlier offsets stay valid; bytes outside the spans are copied
        // unchanged.
        var updated = new List<byte>(bytes);
        foreach (var (start, end, value) in spans.OrderByDescending(span => span.Start))
        {
            var encoded = Encoding.UTF8.GetBytes(
                "\"" + JsonEncodedText.Encode(value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping) + "\"");
            updated.RemoveRange(start, end - start);
            updated.InsertRange(start, encoded);
        }

        return EditResult.Success(Encoding.UTF8.GetString(updated.ToArray()), edits.Select(edit => edit.Path).ToList());
    }

    /// <summary>
    /// Walks one object whose StartObject token the reader is on, recording the byte span of every
    /// scalar value whose dotted path is a target. Arrays are skipped: no target runs through one.
    /// </summary>
    private static void CollectValueSpans(
        ref Utf8JsonReader reader,
        string prefix,
        IReadOnlyDictionary<string, string> targets,
        List<(int Start, int End, string Value)> spans)
    {
        // Each pass consumes one property name and its value. The loop ends on this object's
        // EndObject, so after a recursive call the parent's next Read continues past the nested
        // object.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            // Unescaped property names are joined with '.', the form FieldEdit.Path uses: property
            // b inside a yields "a.b".
            var path = prefix.Length == 0 ? reader.GetString()! : prefix + "." + reader.GetString();
            reader.Read();
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                CollectValueSpans(ref reader, path, targets, spans);
            }
            else if (reader.TokenType == JsonTokenType.StartArray)
            {
                // Skip moves the reader to the array's EndArray, so nothing inside an array is
                // visited.
                reader.Skip();
            }
            else if (targets.TryGetValue(path, out var value))
            {
                // TokenStartIndex includes a string's opening quote and BytesConsumed is just past
                // the token, so the span covers the whole literal; for "port": 80 it is exactly
                // the two digits.
                spans.Add(((int)reader.TokenStartIndex, (int)reader.BytesConsumed, value));
            }
        }
    }

    private static string? FindDuplicatePropertyPath(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            // A failed parse reports no duplicate; ApplyJson calls this only after a successful
            // parse.
            return null;
        }

        using (document)
        {
            // Reported paths start at "$", such as "$.server.port" or "$.items[0].name".
            return FindDuplicatePropertyPath(document.RootElement, "$");
        }
    }

    private static string? FindDuplicatePropertyPath(JsonElement element, string path)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    // Names in one object are all checked before any child is visited, so a
                    // duplicate at this level is reported ahead of a deeper one.
                    if (!seen.Add(property.Name))
                    {
                        return $"{path}.{property.Name}";
                    }
                }

                foreach (var property in element.EnumerateObject())
                {
                    var nested = FindDuplicatePropertyPath(property.Value, $"{path}.{property.Name}");
                    if (nested is not null)
                    {
                        return nested;
                    }
                }

                return null;

            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var nested = FindDuplicatePropertyPath(item, $"{path}[{index}]");
                    if (nested is not null)
                    {
                        return nested;
                    }

                    index++;
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Every problem in the batch is collected rather than stopping at the first. Paths compare
    /// ordinally, so "Port" and "port" are distinct edits.
    /// </summary>
    private static List<string> ValidateEdits(IReadOnlyList<FieldEdit> edits)
    {
        var errors = new List<string>();
        var paths = new HashSet<string>(StringComparer.Ordinal);

        foreach (var edit in edits)
        {
            if (edit is null)
            {
                errors.Add("编辑不能为 null。");
                continue;
            }

            // A blank or control-character path is not also tested for empty segments or
            // duplication. "a..b", ".a" and "a." each contain an empty segment.
            if (string.IsNullOrWhiteSpace(edit.Path) || edit.Path.Any(char.IsControl))
            {
                errors.Add("字段路径为空或含控制字符。");
            }
            else if (edit.Path.Split('.').Any(segment => segment.Length == 0))
            {
                errors.Add($"字段路径含空段：{edit.Path}。");
            }
            else if (!paths.Add(edit.Path))
            {
                errors.Add($"重复编辑：{edit.Path}。");
            }

            // Refusing control characters keeps a line-oriented rewrite on one line, since no
            // newline can enter the value.
            if (edit.NewValue is null || edit.NewValue.Any(char.IsControl))
            {
                errors.Add($"字段值含控制字符或为空引用：{edit.Path}。");
            }
        }

        return errors;
    }

    /// <summary>
    /// Removes at most one trailing '\r', the remainder of a CRLF ending.
    /// </summary>
    private static string StripLineEnding(string line) =>
        line.EndsWith('\r') ? line[..^1] : line;

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the other order would double the
    /// backslash added for each quote. a"b\ becomes a\"b\\.
    /// </summary>
    private static string EscapeLineValue(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
}
