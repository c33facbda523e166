/*
 * Loads the shipped agent catalog and source directory against their pinned hashes, then feeds the
 * loader unusable paths and altered content. Each test works in its own temporary directory,
 * created in the constructor and deleted on dispose. Altered content is written with its own
 * SHA-256 as the expected hash, so the pin passes and parsing or validation must reject the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PelteRex.Core.Catalog;
using Xunit;

namespace PelteRex.Tests;

public sealed class CatalogTests : IDisposable
{
    internal static readonly string CatalogPath = Path.Combine(AppContext.BaseDirectory, "data", "PELTEREX_AGENT_CATALOG_v0.5.json");
    private static readonly string SourcePath = Path.Combine(AppContext.BaseDirectory, "data", AgentSourceDirectory.FileName);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelterex-catalog-" + Guid.NewGuid().ToString("N"));

    public CatalogTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ShippedCatalogAndSourceDirectoryLoadAgainstTheirPins()
    {
        var catalog = CatalogStartup.Load(CatalogPath, CatalogContract.ExpectedSha256);
        Assert.True(catalog.Ready, string.Join("；", catalog.Problems));
        Assert.Equal(CatalogStartupState.Ready, catalog.State);
        // Entries must come back in the contract's original-name order.
        Assert.Equal(CatalogContract.OriginalNameOrder, catalog.Catalog!.Entries.Select(entry => entry.OriginalName));
        // The shipped catalog freezes no artifact, so no download plan can be made from it.
        Assert.DoesNotContain(catalog.Catalog.Entries, entry => entry.WindowsArtifact.IsFrozen);

        var sources = AgentSourceDirectory.Load(SourcePath, AgentSourceDirectory.ExpectedSha256);
        Assert.True(sources.Ok, string.Join("；", sources.Problems));
        Assert.Equal(22, sources.Document!.Entries.Count);
    }

    [Theory]
    [InlineData("", CatalogStartupState.PathEmpty)]
    [InlineData("missing.json", CatalogStartupState.MissingFile)]
    [InlineData("tampered", CatalogStartupState.RevisionMismatch)]
    public void UnusableFileIsRefusedBeforeParsing(string name, CatalogStartupState expected)
    {
        // An empty name tests the empty path itself; the tampered file is the shipped catalog plus
        // one space, so only its hash differs.
        var path = name == "" ? "" : Path.Combine(_dir, name);
        if (name == "tampered") File.WriteAllBytes(path, [.. File.ReadAllBytes(CatalogPath), (byte)' ']);

        var result = CatalogStartup.Load(path, CatalogContract.ExpectedSha256);

        Assert.Equal(expected, result.State);
        Assert.True(result.ReadOnly);
        Assert.Null(result.Catalog);
        // Each refusal is read-only, has no catalog, reports exactly one problem, and its state
        // text appears in the Chinese title.
        Assert.Single(result.Problems);
        Assert.Contains(result.StateText, result.ChineseTitle);
    }

    [Theory]
    [InlineData("{\"schemaVersion\":2,", CatalogStartupState.MalformedJson, 1)]
    [InlineData("{\"schemaVersion\":2,\"schemaVersion\":2}", CatalogStartupState.MalformedJson, 1)]
    [InlineData("drop-runtime+renumber", CatalogStartupState.StructureInvalid, 2)]
    [InlineData("half-frozen", CatalogStartupState.StructureInvalid, 1)]
    [InlineData("revision", CatalogStartupState.RevisionMismatch, 1)]
    public void WrongContentWithItsOwnHashIsRefusedWithEveryProblem(string change, CatalogStartupState expected, int problems)
    {
        var json = change.StartsWith('{') ? change : Mutate(change);

        var result = CatalogStartup.Load(WriteWithHash(json, out var hash), hash);

        Assert.Equal(expected, result.State);
        Assert.False(result.Load.Ok);
        Assert.Equal(problems, result.Problems.Count);
        // The computed hash is reported even when the content is rejected.
        Assert.Equal(hash, result.Load.ComputedSha256);
    }

    private static string Mutate(string change)
    {
        var root = JsonNode.Parse(File.ReadAllText(CatalogPath))!.AsObject();
        var entries = root["entries"]!.AsArray();
        switch (change)
        {
            case "drop-runtime+renumber":
                entries[0]!.AsObject().Remove("runtime");
                entries[1]!["id"] = "CAT-99";
                break;
            case "half-frozen":
                entries[0]!["windowsArtifact"] = new JsonObject { ["status"] = "FROZEN", ["version"] = "1.0" };
                break;
            // The default branch serves the revision case.
            default:
                root["catalogRevision"] = "PELTEREX-CATALOG-OTHER";
                break;
        }

        return root.ToJsonString();
    }

    private string WriteWithHash(string json, out string hash)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // Lowercase hex is the form handed to the loader as the expected pin.
        hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
