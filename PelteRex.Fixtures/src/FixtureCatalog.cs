/*
 * Writes a copy of a catalog JSON file in which entry CAT-13 points at a synthetic source and a
 * FROZEN Windows artifact on a .invalid host. This lets download flows run offline against a
 * predictable entry. VerifiedBinding wraps a load result's revision and computed hash in a binding
 * whose flag is always true.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRex.Core.Catalog;
using PelteRex.Core.Download;

namespace PelteRex.Fixtures;

/// <summary>
/// 夹具目录助手：把条目 CAT-13 的冻结工件改为合成绝对 URL 与显著的夹具版本/地址，
/// 可无官方来源证据地走到"下载"门禁；另提供"通行目录绑定"。
/// </summary>
public static class FixtureCatalog
{
    public const string FrozenEntryId = "CAT-13";
    public const string FrozenVersion = "0.0.0-fixture";
    public const string FrozenArchitecture = "x64";
    public const string FrozenAssetUrl =
        "https://workbuddy-fixture.invalid/downloads/workbuddy-setup-0.0.0-fixture-x64.exe";
    public const string FrozenSourceId = "fixture_official";
    public const string FrozenSourceUrl = "https://workbuddy-fixture.invalid/downloads";
    public const string FrozenSha256 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>基于世界副本生成冻结夹具目录文件。</summary>
    public static string CreateFrozenVariant(string sourcePath, string targetPath)
    {
        // The null-forgiving accesses mean a missing sources or entries key, or a malformed file,
        // throws instead of producing a partial copy.
        JsonObject root = JsonNode.Parse(File.ReadAllText(sourcePath))!.AsObject();
        JsonObject sources = root["sources"]!.AsObject();
        // Assigning by key replaces any existing source with the same id, so running the method
        // again on its own output gives the same result.
        sources[FrozenSourceId] = new JsonObject
        {
            ["title"] = "夹具官方来源（合成）",
            ["url"] = FrozenSourceUrl,
            ["publisherType"] = "FIRST_PARTY",
            ["retrievalMethod"] = "FIXTURE",
            ["observedDate"] = "2026-10-02",
            ["limitation"] = "夹具：不是真实官方来源。",
        };
        foreach (JsonNode? node in root["entries"]!.AsArray())
        {
            JsonObject entry = node!.AsObject();
            // Only the entry with id CAT-13 is changed. If no entry matches, the output differs
            // from the input only by the added source.
            if (entry["id"]!.GetValue<string>() != FrozenEntryId) continue;
            JsonArray entrySources = entry["sourceIds"]!.AsArray();
            // Adds the source id only when it is absent, so a repeated run does not add a
            // duplicate.
            if (!entrySources.Any(item => item!.GetValue<string>() == FrozenSourceId))
                entrySources.Add(FrozenSourceId);
            // Replaces the entire windowsArtifact object, which drops any fields the source copy
            // had there.
            entry["windowsArtifact"] = new JsonObject
            {
                ["version"] = FrozenVersion,
                ["architecture"] = FrozenArchitecture,
                ["downloadUrl"] = FrozenAssetUrl,
                ["status"] = "FROZEN",
            };
        }
        // Creates the target's parent directory first, so a fresh temporary path works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        File.WriteAllText(targetPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return targetPath;
    }

    /// <summary>把载入结果直接绑定为"声明已核实 URL、信任已配置或无密钥夹具"的目录绑定。</summary>
    public static CatalogBinding VerifiedBinding(CatalogLoadResult result)
        => new(result.Catalog.CatalogRevision, result.ComputedSha256, true);
}
