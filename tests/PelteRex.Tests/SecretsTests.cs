/*
 * Checks that secrets never leave in readable form. The pattern scanner spots key-like text. The
 * masker redacts known secrets in raw, JSON-escaped and URL-encoded form. The leak scanner reports
 * which form it saw. The log and the diagnostics exporter redact before writing. EncodedForms is
 * the shared list of encodings the redaction asserts search for, and disclosure text is checked
 * for claims of protection.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Disclosure;
using PelteRex.Core.Secrets;
using Xunit;

namespace PelteRex.Tests;

public sealed class SecretsTests : IDisposable
{
    private const string Key = "sk-test-3f9a1c7e5b2d4f6a8c0e1b3d5f7a9c2e";
    /// <summary>
    /// Holds characters that JSON and URL encoding each rewrite, so every encoded form differs from
    /// the raw text.
    /// </summary>
    private const string Special = "sk-test+A/B?C=D\"E\\F G";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-secrets-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    private static IEnumerable<string> EncodedForms(string secret) =>
    [
        secret,
        JsonSerializer.Serialize(secret)[1..^1],
        JsonSerializer.Serialize(secret, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })[1..^1],
        Uri.EscapeDataString(secret),
    ];

    [Fact]
    public void PatternScannerFindsSecretFormsAndSkipsPlaceholders()
    {
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("known-secret"))).ToLowerInvariant();
        // Five lines give four expected hits.
        var text = $"key {Key}\nAuthorization: Bearer abc.def\nx-api-key: YOUR_KEY\nhttps://h/?token=abc123\nsha {digest}";

        var hits = SecretPatternScanner.ScanText(text, "report.txt", ["known-secret"]);

        Assert.Equal(
            [SecretPatternForm.OpenAiStyleKey, SecretPatternForm.BearerHeader, SecretPatternForm.CompleteRequestHeaders, SecretPatternForm.SecretSha256],
            hits.Select(hit => hit.Form));
        // Excerpts must hold neither the bearer token nor the key body after its sk- prefix.
        Assert.DoesNotContain(hits, hit => hit.MaskedExcerpt.Contains("abc.def") || hit.MaskedExcerpt.Contains(Key[3..]));
    }

    [Fact]
    public void RedactedTextKeepsNoSecretAndTheMaskIsNotFlagged()
    {
        // One text holds the key in a bearer header, Special JSON-escaped in an object, and
        // Special URL-encoded in a query.
        var text = $"Authorization: Bearer {Key}\n{{\"apiKey\":{JsonSerializer.Serialize(Special)}}}\nhttps://h/?key={Uri.EscapeDataString(Special)}";

        var redacted = SecretMasker.Redact(text, [Special, Key]);

        Assert.All(EncodedForms(Key).Concat(EncodedForms(Special)), form => Assert.DoesNotContain(form, redacted));
        // Neither scanner may flag the redacted text, so the mask itself must not look like a
        // secret.
        Assert.Empty(SecretPatternScanner.ScanText(redacted, "log", [Key, Special]));
        Assert.Empty(SecretLeakScanner.ScanText(redacted, "log", [Key, Special]));
    }

    [Theory]
    [InlineData(0, LeakForm.Raw)]
    [InlineData(1, LeakForm.JsonEscaped)]
    [InlineData(2, LeakForm.JsonEscaped)]
    [InlineData(3, LeakForm.UrlEncoded)]
    public void LeakScannerFindsTheTypedSecretInEachEncodedForm(int formIndex, LeakForm form)
    {
        var text = "预览：" + EncodedForms(Special).ElementAt(formIndex) + "。";

        // The absent secret adds no hit, and both JSON encodings report JsonEscaped.
        var hit = Assert.Single(SecretLeakScanner.ScanText(text, "config-preview", [Special, "not-present-secret"]));

        // The hit carries the mask, never the matched text.
        Assert.Equal(new LeakHit("config-preview", form, SecretMasker.MaskedText), hit);
    }

    [Theory]
    [InlineData("Key 已加密保存。", true)]
    [InlineData("PelteRex 保证 Key 绝不泄漏。", true)]
    [InlineData("放心，绝对安全", true)]
    [InlineData("该配置不会被加密；请自行保管。", false)]
    [InlineData("PelteRex 不能保证 Key 绝不泄漏", false)]
    public void PlaintextDisclosureFlagsFalseProtectionClaims(string text, bool claim)
    {
        // Statements of encryption or guarantee are flagged, while negated ones are not.
        Assert.Equal(claim, PlaintextDisclosure.HasFalseClaim(text));
    }

    [Fact]
    public void ComposedPlaintextDisclosurePassesItsOwnFalseClaimCheck()
    {
        var text = PlaintextDisclosure.Compose("示例 Agent", @"C:\cfg.json");

        // The composed text carries the not-encrypted statement and nothing the checker would
        // flag.
        Assert.Contains(PlaintextDisclosure.NotEncryptedStatement, text);
        Assert.Empty(PlaintextDisclosure.FindFalseClaims(text));
    }

    [Fact]
    public void ChineseLogRedactsTheSecretBeforeEverySink()
    {
        var logPath = Path.Combine(_root, "logs", "pelterex.log");
        var memory = new InMemoryLogSink();
        // Two sinks, one in memory and one file; both must receive only redacted text.
        var log = new ChineseLog([memory, new FileLogSink(logPath)], () => [Key]);

        log.Info($"使用 Key {Key} 请求模型。", new Dictionary<string, string> { ["apiKey"] = Key });

        var line = Assert.Single(memory.Entries).ToChineseLine();
        // Field values are masked as well as the message, and the field name stays readable.
        Assert.Contains("[信息] 使用 Key ***已脱敏*** 请求模型。 | apiKey=***已脱敏***", line);
        Assert.DoesNotContain(Key, File.ReadAllText(logPath));
        Assert.DoesNotContain(Key, line);
    }

    [Fact]
    public void DiagnosticsExportWritesNoSecretInAnyForm()
    {
        // The key sits in a field, while Special appears JSON-escaped in the message and
        // URL-encoded in the operation record.
        var body = JsonSerializer.Serialize(new { apiKey = Special });
        var entries = new[]
        {
            new LogEntry(DateTimeOffset.Now, LogLevel.Error, "请求体：" + body, new Dictionary<string, string> { ["apiKey"] = Key }),
        };

        var result = DiagnosticsExporter.Export(
            Path.Combine(_root, "diagnostics"), entries, [OperationRecord.From("配置预览", "?key=" + Uri.EscapeDataString(Special), "完成")], [Key, Special]);

        var written = File.ReadAllText(result.Path);
        Assert.StartsWith(Path.Combine(_root, "diagnostics"), result.Path);
        Assert.All(EncodedForms(Key).Concat(EncodedForms(Special)), form => Assert.DoesNotContain(form, written));
        using var document = JsonDocument.Parse(written);
        // Only the field value is replaced; the key name apiKey stays so the entry keeps its
        // shape.
        Assert.Equal("***已脱敏***", document.RootElement.GetProperty("entries")[0].GetProperty("fields").GetProperty("apiKey").GetString());
    }
}
