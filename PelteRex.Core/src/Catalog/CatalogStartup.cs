using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelteRex.Core.Catalog;

/// <summary>
/// The catalog as loaded. Catalog is set only when Ok; ComputedSha256 is empty when the file was
/// never read.
/// </summary>
public sealed record CatalogLoadResult(
    bool Ok,
    AgentCatalogDocument? Catalog,
    string ComputedSha256,
    IReadOnlyList<string> Problems,
    string Summary);

/// <summary>启动时目录的状态。RevisionMismatch：哈希或修订与冻结值不一致。</summary>
public enum CatalogStartupState
{
    Ready,
    PathEmpty,
    MissingFile,
    Unreadable,
    MalformedJson,
    StructureInvalid,
    RevisionMismatch,
}

/// <summary>按冻结哈希装载 22 条目目录；任何问题都让目录保持只读。</summary>
public static class CatalogStartup
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Strict: property names are case-sensitive, and comments, trailing commas and duplicate
    /// properties are errors.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { AllowDuplicateProperties = false };

    /// <summary>
    /// Same order as AgentSourceDirectory.Load: size cap, then SHA-256 of the raw bytes, and only
    /// when the hash matches a strict UTF-8 decode and parse, then the structure against
    /// CatalogContract with every problem collected.
    /// </summary>
    public static CatalogStartupResult Load(string path, string expectedSha256)
    {
        // With no file read, the hash field stays empty.
        if (string.IsNullOrWhiteSpace(path)) return Fail(CatalogStartupState.PathEmpty, path, "", "目录路径为空。");
        if (!File.Exists(path)) return Fail(CatalogStartupState.MissingFile, path, "", $"目录文件不存在：{path}");
        byte[] bytes;
        try
        {
            using var stream = File.OpenRead(path);
            // One byte past the cap is read, so a file that grew after opening still fails.
            bytes = new byte[(int)Math.Min(stream.Length, MaxBytes + 1)];
            // A file that shrank after opening makes ReadExactly throw an IOException, which is
            // reported as Unreadable.
            stream.ReadExactly(bytes);
            // The first condition catches a file longer than the cap when opened. The second
            // catches data appended after the length was read.
            if (bytes.Length > MaxBytes || stream.ReadByte() != -1)
                return Fail(CatalogStartupState.Unreadable, path, "", "目录文件超过 2MiB 上限。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Fail(CatalogStartupState.Unreadable, path, "", $"目录文件读取失败（{ex.GetType().Name}）。");
        }

        // The hash is lowercase hex, and the expected value is trimmed and compared ignoring case,
        // so an uppercase or padded constant still matches.
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // An empty expected hash is always a mismatch and never a skip.
        if (string.IsNullOrWhiteSpace(expectedSha256)
            || !string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return Fail(CatalogStartupState.RevisionMismatch, path, actual, $"目录 SHA256 与冻结值不一致：实际 {actual}。");

        AgentCatalogDocument? document;
        try
        {
            // The throwing decoder turns invalid UTF-8 into a DecoderFallbackException, which is
            // reported as MalformedJson.
            var text = new UTF8Encoding(false, true).GetString(bytes);
            document = JsonSerializer.Deserialize<AgentCatalogDocument>(text, Options);
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException or NotSupportedException)
        {
            return Fail(CatalogStartupState.MalformedJson, path, actual, $"目录 JSON 无法解析：{ex.Message}");
        }

        // The JSON literal null deserializes to a null document.
        if (document is null) return Fail(CatalogStartupState.MalformedJson, path, actual, "目录 JSON 解析为空。");

        var problems = Validate(document);
        // The revision is checked apart from Validate, so a lone revision problem is reported as
        // RevisionMismatch. With any other problem the state is StructureInvalid.
        var revisionOk = string.Equals(document.CatalogRevision, CatalogContract.ExpectedRevision, StringComparison.Ordinal);
        if (!revisionOk) problems.Add($"catalogRevision 不是冻结修订：{document.CatalogRevision}。");
        if (problems.Count > 0)
            return Result(problems.Count == 1 && !revisionOk ? CatalogStartupState.RevisionMismatch : CatalogStartupState.StructureInvalid,
                path, new CatalogLoadResult(false, null, actual, problems, "目录不可用：" + string.Join("；", problems)));

        var summary = $"目录 {document.CatalogRevision}：{document.Entries.Count} 个条目、{document.Sources.Count} 个来源，"
            + $"SHA-256 {actual[..12]}…（研究快照）";
        return Result(CatalogStartupState.Ready, path, new CatalogLoadResult(true, document, actual, Array.Empty<string>(), summary));
    }

    /// <summary>
    /// Checks the parts every reader dereferences and the frozen contract: schema version, item
    /// count, CAT-01…CAT-22 in order with the frozen names, sources that exist and are https, the
    /// allowed runtime states, and complete frozen artifacts.
    /// </summary>
    private static List<string> Validate(AgentCatalogDocument d)
    {
        var p = new List<string>();
        if (d.SchemaVersion != CatalogContract.ExpectedSchemaVersion)
            p.Add($"schemaVersion 必须为 {CatalogContract.ExpectedSchemaVersion}，实际为 {d.SchemaVersion}。");
        Required(d.Date, "date", p);
        // When sources is null, the per-entry source references below are not checked, since there
        // is nothing to look them up in.
        if (d.Sources is null) p.Add("sources 不能为空。");
        else
            foreach (var (id, source) in d.Sources)
            {
                if (source is null) { p.Add($"sources.{id} 不能为 null。"); continue; }
                Required(source.Title, $"sources.{id}.title", p);
                if (!Uri.TryCreate(source.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                    p.Add($"sources.{id}.url 必须是 https 绝对地址。");
            }

        // The early return is needed because everything after this indexes Entries.
        if (d.Entries is null) { p.Add("entries 不能为空。"); return p; }
        if (d.ItemCount != CatalogContract.ExpectedItemCount || d.Entries.Count != CatalogContract.ExpectedItemCount)
            p.Add($"itemCount 与 entries 必须都是 {CatalogContract.ExpectedItemCount}（itemCount {d.ItemCount}，entries {d.Entries.Count}）。");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < d.Entries.Count; i++)
        {
            var e = d.Entries[i];
            var at = $"entries[{i}]";
            if (e is null) { p.Add($"{at} 不能为 null。"); continue; }
            // Ids follow position: index 0 must be CAT-01 and index 9 must be CAT-10.
            if (!string.Equals(e.Id, $"CAT-{i + 1:00}", StringComparison.Ordinal)) p.Add($"{at}.id 必须为 CAT-{i + 1:00}。");
            // A null id counts as empty, and each repeat of an id is reported.
            if (!ids.Add(e.Id ?? string.Empty)) p.Add($"重复 id：{e.Id}。");
            // The bounds check stops extra entries from overflowing the name list. The count
            // mismatch is reported separately.
            if (i < CatalogContract.OriginalNameOrder.Length
                && !string.Equals(e.OriginalName, CatalogContract.OriginalNameOrder[i], StringComparison.Ordinal))
                p.Add($"{at}.originalName 不匹配冻结顺序。");
            Required(e.ProductIdentity, $"{at}.productIdentity", p);
            Required(e.OfficialAccess, $"{at}.officialAccess", p);
            Required(e.DistributionPermission, $"{at}.distributionPermission", p);
            Required(e.HonestStatusText, $"{at}.honestStatusText", p);
            if (e.SourceIds is not { Count: > 0 }) p.Add($"{at}.sourceIds 至少需要一个来源。");
            else if (d.Sources is not null)
                foreach (var id in e.SourceIds.Where(id => id is null || !d.Sources.ContainsKey(id)))
                    p.Add($"{at}.sourceIds 引用了不存在的来源：{id}。");
            if (e.WindowsArtifact is null) p.Add($"{at}.windowsArtifact 缺失。");
            else if (e.WindowsArtifact.Status == "FROZEN" && (!e.WindowsArtifact.IsFrozen
                || !Uri.TryCreate(e.WindowsArtifact.DownloadUrl, UriKind.Absolute, out var download)
                || download.Scheme != Uri.UriSchemeHttps))
                p.Add($"{at}.windowsArtifact 已冻结但缺少版本、架构或 https 下载地址。");
            // Both a missing part and a missing observedDate are reported as missing.
            if (e.RegionalAvailability?.ObservedDate is null) p.Add($"{at}.regionalAvailability 缺失。");
            if (e.ThirdPartyConfiguration is null) p.Add($"{at}.thirdPartyConfiguration 缺失。");
            else Required(e.ThirdPartyConfiguration.Status, $"{at}.thirdPartyConfiguration.status", p);
            if (e.Runtime is null) p.Add($"{at}.runtime 缺失。");
            else if (!CatalogContract.AllowedRuntimeStates.Contains(e.Runtime.Alpha)
                || !CatalogContract.AllowedRuntimeStates.Contains(e.Runtime.MainlandNoVpn))
                p.Add($"{at}.runtime 只能是 {string.Join("/", CatalogContract.AllowedRuntimeStates)}。");
            if (e.OfficialPolicyGate is null) p.Add($"{at}.officialPolicyGate 缺失。");
        }

        return p;
    }

    private static void Required(string? value, string field, List<string> p)
    {
        if (string.IsNullOrWhiteSpace(value)) p.Add($"{field} 不能为空。");
    }

    private static CatalogStartupResult Fail(CatalogStartupState state, string path, string sha256, string problem)
        => Result(state, path, new CatalogLoadResult(false, null, sha256, new[] { problem }, "目录不可用：" + problem));

    /// <summary>
    /// The title is the state's text; the detail is the summary when ready, otherwise every
    /// problem joined.
    /// </summary>
    private static CatalogStartupResult Result(CatalogStartupState state, string path, CatalogLoadResult load)
    {
        var ready = state == CatalogStartupState.Ready;
        var result = new CatalogStartupResult(state, ready, path ?? string.Empty, load, string.Empty,
            ready ? load.Summary : string.Join("；", load.Problems), load.Problems);
        // StateText is read from the built record, so the title is set on a copy.
        return result with { ChineseTitle = result.StateText };
    }
}
