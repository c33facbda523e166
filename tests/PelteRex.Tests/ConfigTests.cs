/*
 * Tests the configuration editors, the OpenCode desktop import adapter, the adapter registry, the
 * version gate and the readiness ladder. The editors must change only the fields asked for and
 * refuse the whole batch when any edit is unsafe. The adapter is driven through preview, apply and
 * restore in an isolated fixture mode and in a production mode over the same config file.
 * Readiness rises only with catalog evidence, freeze records and explicit condition flags. All
 * files live under a GUID-named temp root removed on dispose.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRex.Core.Agents;
using PelteRex.Core.Catalog;
using PelteRex.Core.Config;
using PelteRex.Core.Config.Desktop;
using PelteRex.Core.Flow;
using PelteRex.Core.Media;
using PelteRex.Core.Secrets;
using Xunit;

namespace PelteRex.Tests;

public sealed class ConfigTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelterex-config-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// An OpenCode config with a model, a foreign provider name and empty apiKey and baseURL
    /// values; tests compare the file with it byte for byte.
    /// </summary>
    private const string OpenCodeJson =
        "{\n  \"model\": \"keep-me\",\n  \"provider\": {\n    \"openai\": {\n      \"name\": \"foreign\",\n      \"options\": {\n        \"apiKey\": \"\",\n        \"baseURL\": \"\"\n      }\n    }\n  }\n}";

    [Fact]
    public void ApplyJson_ChangesOwnedFieldsOnly_KeepingEveryOtherByte()
    {
        // The value holds quotes, a backslash and non-ASCII text, so the expected output escapes
        // only the quotes and the backslash, and all other text keeps its indentation and
        // newlines.
        var value = "sk-\"quoted\"\\path-密钥";
        var result = PreservingConfigEditor.ApplyJson(OpenCodeJson,
            [new FieldEdit("provider.openai.options.apiKey", value), new FieldEdit("model", "new-model")]);

        Assert.True(result.Ok, result.FailureChinese);
        var expected = OpenCodeJson
            .Replace("\"apiKey\": \"\"", "\"apiKey\": \"sk-\\\"quoted\\\"\\\\path-密钥\"")
            .Replace("\"keep-me\"", "\"new-model\"");
        Assert.Equal(expected, result.UpdatedContent);
        // Parsing the edited text gives back the original value, so the escaping round-trips.
        Assert.Equal(value, JsonNode.Parse(result.UpdatedContent)!["provider"]!["openai"]!["options"]!["apiKey"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("{\"a\": {\"b\": \"1\", \"b\": \"2\"}}", "a.b")] // duplicate key
    [InlineData("{\"a\": {\"c\": \"1\"}}", "a.b")]                 // missing field
    [InlineData("{\"a\": \"text\"}", "a.b")]                       // non-object on the path
    [InlineData("{\"a\": {\"b\": {\"c\": 1}}}", "a.b")]            // would overwrite a subtree
    [InlineData("{\"a\": {\"b\": \"1\"} // comment\n}", "a.b")]    // not strict JSON
    [InlineData("[{\"a\": 1}]", "a")]                              // root is not an object
    public void ApplyJson_RefusesTheWholeBatch(string json, string path)
    {
        var result = PreservingConfigEditor.ApplyJson(json, [new FieldEdit(path, "x")]);

        // No case does partial work: the content comes back unchanged and no field is listed as
        // applied.
        Assert.False(result.Ok);
        Assert.Equal(json, result.UpdatedContent);
        Assert.Empty(result.AppliedFields);
    }

    [Fact]
    public void ApplyLineOriented_ChangesOwnedLine_KeepingCommentsAndForeignLines()
    {
        // CRLF text with a comment line, a trailing comment on the owned line, a foreign key and a
        // second section that holds the same key name.
        const string original = "# 用户注释\r\n[model]\r\n  name = \"old\" # tail\r\nforeign = 1\r\n[other]\r\nname = \"keep\"\r\n";

        var result = PreservingConfigEditor.ApplyLineOriented(original, [new FieldEdit("model.name", "new")]);

        Assert.True(result.Ok, result.FailureChinese);
        // Only name in the model section changes: its indentation stays, its trailing comment is
        // dropped, and name under [other] is left alone.
        Assert.Equal(original.Replace("  name = \"old\" # tail", "  name = \"new\""), result.UpdatedContent);
        // Two edits to the same field, or an edit to a missing field, are refused.
        Assert.False(PreservingConfigEditor.ApplyLineOriented(original, [new FieldEdit("model.name", "a"), new FieldEdit("model.name", "b")]).Ok);
        Assert.False(PreservingConfigEditor.ApplyLineOriented(original, [new FieldEdit("model.missing", "a")]).Ok);
    }

    /// <summary>
    /// Writes the fixture config and returns a fixture-mode and a production-mode adapter over the
    /// same file, plus a draft carrying a base URL and the key as a secret; the caller disposes
    /// both adapters.
    /// </summary>
    private (string Path, OpenCodeDesktopImportAdapter Fixture, OpenCodeDesktopImportAdapter Production, ConfigDraft Draft) OpenCodeSetup(string key)
    {
        var project = Path.Combine(_root, "project");
        Directory.CreateDirectory(project);
        var path = Path.Combine(project, "opencode.json");
        File.WriteAllText(path, OpenCodeJson);
        var engine = FlowTests.MockEngine(_root, project, OpenCodeDesktopImportAdapter.AdapterId);
        // The fixture identity reports a confirmed original medium.
        MediaIdentityResult Identity() => new(MediaIdentityOutcome.ConfirmedOriginal, "FIXTURE_OPENCODE_ISOLATED", "隔离夹具身份", "2026-10-10");
        var draft = new ConfigDraft(OpenCodeDesktopImportAdapter.ProductId, OpenCodeDesktopImportAdapter.AdapterId, "user-declared", "openai",
            new Dictionary<string, string> { [OpenCodeDesktopImportAdapter.BaseUrlSlot] = "https://api.example.invalid/v1" },
            SecretValue.FromString(key, "测试 Key"));
        return (path,
            new OpenCodeDesktopImportAdapter(path, project, engine, OpenCodeDesktopAdapterMode.IsolatedFixture, Identity),
            new OpenCodeDesktopImportAdapter(path, project, engine),
            draft);
    }

    [Fact]
    public async Task OpenCodeImport_InIsolatedFixture_PreviewsAppliesAndRestores()
    {
        const string key = "sk-opencode-fixture-0123456789";
        var (path, adapter, production, draft) = OpenCodeSetup(key);
        using var _ = adapter;
        using var __ = production;

        var preview = await adapter.PreviewAsync(draft, CancellationToken.None);
        Assert.False(preview.Blocked, preview.BlockReason);
        // Serializing the whole preview must not expose the key, and previewing leaves the file
        // untouched.
        Assert.DoesNotContain(key, JsonSerializer.Serialize(preview));
        Assert.Equal(OpenCodeJson, File.ReadAllText(path));

        var applied = await adapter.ApplyAsync(preview, CancellationToken.None);
        Assert.Equal(ApplyOutcomeKind.ConfigWritten, applied.Kind);
        var written = JsonNode.Parse(File.ReadAllText(path))!;
        // Apply writes the key into the owned field while the foreign provider name survives.
        Assert.Equal(key, written["provider"]!["openai"]!["options"]!["apiKey"]!.GetValue<string>());
        Assert.Equal("foreign", written["provider"]!["openai"]!["name"]!.GetValue<string>());
        // One preview is applied at most once.
        Assert.Equal(ApplyOutcomeKind.BlockedBySafetyCheck, (await adapter.ApplyAsync(preview, CancellationToken.None)).Kind);

        // Restoring by the transaction id from apply brings back the exact original text.
        var restored = await adapter.RestoreAsync(applied.TransactionId, CancellationToken.None);
        Assert.Equal(ApplyOutcomeKind.ConfigRestored, restored.Kind);
        Assert.Equal(OpenCodeJson, File.ReadAllText(path));
    }

    [Fact]
    public async Task OpenCodeImport_InProductionGate_NeverWrites()
    {
        var (path, adapter, production, draft) = OpenCodeSetup("sk-opencode-production-0123456789");
        using var _ = adapter;
        using var __ = production;

        var preview = await production.PreviewAsync(draft, CancellationToken.None);
        // The production-mode adapter blocks apply and restore as not implemented, even for an
        // arbitrary transaction id, and the file stays unchanged.
        Assert.Equal(ApplyOutcomeKind.NotImplementedBlocked, (await production.ApplyAsync(preview, CancellationToken.None)).Kind);
        Assert.Equal(ApplyOutcomeKind.NotImplementedBlocked, (await production.RestoreAsync("TX-ANY", CancellationToken.None)).Kind);
        Assert.Equal(OpenCodeJson, File.ReadAllText(path));

        // In fixture mode a draft for another entry id is blocked at preview, and applying that
        // blocked preview is refused too.
        var wrongEntry = await adapter.PreviewAsync(draft with { EntryId = "ADD-00" }, CancellationToken.None);
        Assert.True(wrongEntry.Blocked);
        Assert.Equal(ApplyOutcomeKind.BlockedBySafetyCheck, (await adapter.ApplyAsync(wrongEntry, CancellationToken.None)).Kind);
    }

    [Fact]
    public void AdapterRegistry_ResolvesByProduct_ButNeverAutoConfiguresUnverifiedAdapters()
    {
        var target = OfflineMockTarget.Create(Path.Combine(_root, "mock"));
        var registry = new AdapterRegistry();
        registry.Register(target.Adapter);

        // Resolution uses the exact product id, so the upper-case form is not found; a registered
        // mock adapter is still not auto-configurable.
        Assert.True(registry.TryResolve("fixture.offline-mock", out var resolved));
        Assert.Same(target.Adapter, resolved);
        Assert.Single(registry.Bindings);
        Assert.False(registry.CanAutoConfigure("fixture.offline-mock"));
        Assert.False(registry.TryResolve("FIXTURE.OFFLINE-MOCK", out _));
    }

    [Theory]
    [InlineData("1.3.0", "X64", true)]
    [InlineData("1.2.0", "x64", true)]
    [InlineData("1.4.1", "x64", false)]
    [InlineData("1.2", "x64", false)]
    [InlineData("1.3.0", "arm64", false)]
    [InlineData("latest", "x64", false)]
    [InlineData("", "x64", false)]
    public void AdapterVersionGate_AllowsOnlyTheFrozenRangeAndArchitecture(string version, string architecture, bool allowed)
    {
        var target = OfflineMockTarget.Create(Path.Combine(_root, "mock"));
        var binding = target.Adapter.Binding with { VersionMinimum = "1.2.0", VersionMaximum = "1.4.0", WindowsArchitecture = "x64" };

        Assert.Equal(allowed, AdapterVersionGate.Evaluate(binding, version, architecture).Allowed);
    }

    [Fact]
    public void AdapterReadiness_ClimbsTheLadderOnlyWithEvidence()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "data", "PELTEREX_AGENT_CATALOG_v0.5.json");
        var shippedCatalog = CatalogStartup.Load(shipped, CatalogContract.ExpectedSha256).Catalog!;
        // On the shipped catalog no entry reaches fixture or real-write permission.
        var all = AdapterReadinessEvaluator.EvaluateAll(shippedCatalog, FreezeRecordFactory.FromCatalog(shippedCatalog));
        Assert.Equal(shippedCatalog.Entries.Count, all.Count);
        Assert.All(all, readiness => Assert.False(readiness.FixtureAllowed || readiness.RealWriteAllowed));

        // One entry documented by its vendor, loaded through the catalog loader.
        var node = JsonNode.Parse(File.ReadAllText(shipped))!;
        // The first entry is marked DOCUMENTED and the file is loaded with its own hash, so it
        // passes through the normal loader.
        node["entries"]![0]!["thirdPartyConfiguration"]!["status"] = "DOCUMENTED";
        var documented = Path.Combine(_root, "catalog.json");
        Directory.CreateDirectory(_root);
        File.WriteAllText(documented, node.ToJsonString());
        var catalog = CatalogStartup.Load(documented, Sha256(File.ReadAllBytes(documented))).Catalog!;
        var entry = catalog.Entries[0];
        var record = FreezeRecordFactory.FromCatalog(catalog).Find(entry.Id)!;

        // Without a freeze record the entry is NotVerified; its catalog-derived record raises it
        // only to ResearchSnapshot.
        Assert.Equal(AdapterReadinessState.NotVerified, AdapterReadinessEvaluator.Evaluate(entry, null, null, null).State);
        Assert.Equal(AdapterReadinessState.ResearchSnapshot, AdapterReadinessEvaluator.Evaluate(entry, record, null, null).State);

        // A record frozen far enough for fixture work: version, path, format, fields and restart known.
        var fixtureRecord = record with
        {
            Status = FreezeStatus.ReadyForAdapterFixture, ExactVersion = "1.2.0", WindowsArchitecture = "x64",
            NativeConfigPath = "%APPDATA%\\agent\\config.json", ConfigFormat = "JSON", ConfigFields = ["apiKey"],
            Restart = RestartRequirement.RequiresRestart, ThirdPartyConfigDocumented = EvidenceState.Verified,
            AdapterEvidenceReference = "fixture-evidence-001",
        };
        // With the second fixture condition false, the one missing condition reported is the
        // unverified native config path and format.
        var missing = AdapterReadinessEvaluator.Evaluate(entry, fixtureRecord, new AdapterFixtureConditions(true, false, true), null);
        Assert.Equal(AdapterReadinessState.FixtureNotReady, missing.State);
        Assert.Equal(["原生配置路径与格式未核实"], missing.MissingConditions);

        var ready = AdapterReadinessEvaluator.Evaluate(entry, fixtureRecord, new AdapterFixtureConditions(true, true, true), null);
        Assert.Equal(AdapterReadinessState.FixtureReady, ready.State);
        Assert.True(ready.FixtureAllowed);
        // Even with every real-write condition true, the state stops at RealWriteNotReady and real
        // writes stay disallowed.
        var realWrite = AdapterReadinessEvaluator.Evaluate(entry, fixtureRecord, new AdapterFixtureConditions(true, true, true), new RealWriteConditions(true, true, true));
        Assert.Equal(AdapterReadinessState.RealWriteNotReady, realWrite.State);
        Assert.False(realWrite.RealWriteAllowed);
    }

    /// <summary>
    /// Lowercase hex SHA-256 is the form the loader is given as its pin.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
