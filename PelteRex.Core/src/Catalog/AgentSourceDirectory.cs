/*
 * Loads and validates the read-only official source directory JSON before any of it is used. Load
 * limits the file to 2 MiB, checks its SHA-256 against the hash the caller supplies, and then
 * passes the UTF-8 text to Parse. Parse deserializes case-insensitively and runs Validate, which
 * gathers every problem into one list instead of stopping at the first. Validate checks the
 * entries against CatalogContract's revision, count and name order, and calls ValidateUrl on each
 * source's URLs using per-name host allowlists. Any problem produces a result with Ok set to false
 * and no document. Parse is public, so calling it directly skips the hash check.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Catalog;

/// <summary>
/// Document is non-null only when Ok is true. Problems holds one message per failed rule, in the
/// order the rules were checked.
/// </summary>
public sealed record SourceDirectoryLoadResult(
    bool Ok,
    SourceDirectoryDocument? Document,
    IReadOnlyList<string> Problems);

/// <summary>只读官方来源目录。</summary>
public static class AgentSourceDirectory
{
    public const string FileName = "PELTEREX_AGENT_SOURCE_CANDIDATES_v1.json";
    public const string ExpectedRevision = "PELTEREX-SOURCES-20261003-01";
    public const string ExpectedSha256 =
        "1af962264e5ce263ed5d564775dfbf61b6f4d8c95efdc9dd8df657fa08b0b89e";

    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, applied both to the reported file length and to the bytes
    /// actually read.
    /// </summary>
    private const int MaxBytes = 2 * 1024 * 1024;
    private static readonly JsonSerializerOptions Options = new()
    { PropertyNameCaseInsensitive = true };

    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "DOWNLOAD_PAGE", "PRODUCT_PAGE", "RELEASE_PAGE", "INSTALL_GUIDE",
        "STATUS_NOTICE", "REFERENCE",
    };

    private static readonly HashSet<string> ProbeStatuses = new(StringComparer.Ordinal)
    { "PAGE_HTTP_OK", "HTTP_ERROR", "TLS_ERROR", "NETWORK_ERROR", "NOT_PROBED" };

    private static readonly HashSet<string> WindowsStatuses = new(StringComparer.Ordinal)
    {
        "NOT_FROZEN", "NOT_VERIFIED", "UNVERIFIED_DISABLED", "NOT_LISTED",
        "CONDITIONAL", "OFFICIALLY_EXCLUDED", "PAGE_ONLY", "DOWNLOAD_PAGE",
        "RELEASE_PAGE", "DISCONTINUED",
    };

    /// <summary>
    /// A URL host passes for a name when it equals a listed host or is a subdomain of one. The
    /// github.com and apps.microsoft.com hosts are then decided again by path rules in ValidateUrl.
    /// </summary>
    private static readonly Dictionary<string, string[]> OfficialHosts = new(StringComparer.Ordinal)
    {
        ["Meta AI"] = new[] { "meta.ai", "ai.meta.com", "about.fb.com" },
        ["ChatGPT"] = new[] { "chatgpt.com", "openai.com", "help.openai.com", "learn.chatgpt.com" },
        ["豆包"] = new[] { "doubao.com" },
        ["DeepSeek"] = new[] { "deepseek.com", "chat.deepseek.com" },
        ["通义千问"] = new[] { "qianwen.com", "tongyi.com", "qwen.ai", "tongyi.aliyun.com", "help.aliyun.com" },
        ["Midjourney"] = new[] { "midjourney.com", "docs.midjourney.com", "discord.com", "discord.gg" },
        ["Claude"] = new[] { "apps.microsoft.com", "claude.ai", "claude.com", "support.claude.com", "anthropic.com", "code.claude.com" },
        ["Grok"] = new[] { "grok.com", "x.ai", "x.com", "docs.x.ai" },
        ["即梦"] = new[] { "jimeng.com", "jimeng.jianying.com", "docs.volcengine.com", "volcengine.com" },
        ["扣子"] = new[] { "coze.cn", "docs.coze.cn" },
        ["Stability"] = new[] { "stability.ai", "stableassistant.ai", "platform.stability.ai" },
        ["Gemini"] = new[] { "gemini.google.com", "support.google.com", "gemini.google", "ai.google.dev" },
        ["workbuddy"] = new[] { "workbuddy.cn", "workbuddy.ai", "codebuddy.cn" },
        ["可灵"] = new[] { "klingai.kuaishou.com", "klingai.com", "kling.ai", "app.klingai.com", "p4-kling.klingai.com" },
        ["Sora"] = new[] { "sora.com", "sora.chatgpt.com", "openai.com", "help.openai.com" },
        ["Adobe Firefly"] = new[] { "firefly.adobe.com", "adobe.com", "helpx.adobe.com" },
        ["Kimi"] = new[] { "kimi.com", "kimi.moonshot.cn", "appsupport.moonshot.cn" },
        ["文心一言"] = new[] { "yiyan.baidu.com", "wenxin.baidu.com", "qianfanmarket.baidu.com", "cloud.baidu.com" },
        ["Ollama"] = new[] { "ollama.com", "docs.ollama.com", "github.com" },
        ["OpenClaw"] = new[] { "openclaw.ai", "docs.openclaw.ai", "github.com" },
        ["元宝"] = new[] { "yuanbao.tencent.com", "ai.tencent.com", "apps.microsoft.com", "cloud.tencent.com" },
        ["智谱清言"] = new[] { "chatglm.cn", "apps.microsoft.com", "bigmodel.cn" },
    };

    /// <summary>
    /// The checks run cheapest first: path, existence, size, then the hash, and only then parsing.
    /// Only IO, access and not-supported exceptions become failure results; any other exception
    /// propagates to the caller.
    /// </summary>
    public static SourceDirectoryLoadResult Load(string path, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(path)) return Fail("来源目录路径为空。");
        if (!File.Exists(path)) return Fail($"来源目录文件不存在：{path}");
        try
        {
            var info = new FileInfo(path);
            if (info.Length > MaxBytes) return Fail("来源目录文件超过 2MiB 上限。");
            byte[] bytes;
            using (var stream = File.OpenRead(path))
            {
                // The buffer is sized to the stream length, capped at MaxBytes + 1, so an
                // oversized stream cannot force a larger allocation. The trailing ReadByte catches
                // a file that grew after its length was read.
                var maxAllocation = (int)Math.Min(stream.Length, MaxBytes + 1);
                bytes = new byte[maxAllocation];
                stream.ReadExactly(bytes);
                if (bytes.Length > MaxBytes || stream.ReadByte() != -1)
                    return Fail("来源目录文件超过 2MiB 上限。");
            }
            // The hash is rendered as lowercase hex and compared case-insensitively with the
            // trimmed expected value. A blank expected value always fails instead of matching
            // anything.
            var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(expectedSha256)
                || !string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fail($"来源目录 SHA256 不匹配：实际 {actual}。");
            // Only bytes whose hash has matched are decoded and parsed.
            return Parse(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        { return Fail($"来源目录读取失败（{ex.GetType().Name}）。"); }
    }

    public static SourceDirectoryLoadResult Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Fail("来源目录 JSON 为空。");
        try
        {
            var doc = JsonSerializer.Deserialize<SourceDirectoryDocument>(json, Options);
            if (doc is null) return Fail("来源目录 JSON 解析为空。");
            var problems = Validate(doc);
            // Even a document that deserializes is withheld when there are problems, so callers
            // cannot use partly invalid data.
            return new(problems.Count == 0, problems.Count == 0 ? doc : null, problems);
        }
        catch (JsonException ex) { return Fail($"来源目录 JSON 类型或语法错误：{ex.Message}"); }
        catch (NotSupportedException ex) { return Fail($"来源目录 JSON 类型错误：{ex.Message}"); }
    }

    /// <summary>
    /// The checks add messages instead of returning early, so one call reports every fault. The
    /// only early exit is a null entries list, because nothing after it can run.
    /// </summary>
    private static List<string> Validate(SourceDirectoryDocument d)
    {
        var p = new List<string>();
        if (d.SchemaVersion != 1) p.Add($"schemaVersion 必须为 1，实际为 {d.SchemaVersion}。");
        Required(d.Revision, "revision", p);
        Required(d.ObservedDate, "observedDate", p);
        Required(d.CatalogRevision, "catalogRevision", p);
        if (!string.Equals(d.Revision, ExpectedRevision, StringComparison.Ordinal))
            p.Add("revision 不匹配来源目录修订。");
        if (!string.Equals(d.CatalogRevision, CatalogContract.ExpectedRevision, StringComparison.Ordinal))
            p.Add("catalogRevision 不匹配冻结目录修订。");
        if (d.AutomaticArtifactFailoverEnabled) p.Add("automaticArtifactFailoverEnabled 必须为 false。");
        if (d.Entries is null) { p.Add("entries 不能为空。"); return p; }
        // A wrong count is recorded but the loop still runs, so each existing entry is checked as
        // well.
        if (d.Entries.Count != CatalogContract.ExpectedItemCount) p.Add("entries 必须完整包含 22 条。");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        // This set spans the whole document and ignores case, so a page URL cannot repeat across
        // entries.
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < d.Entries.Count; i++)
        {
            var e = d.Entries[i];
            // For example, i = 0 expects CAT-01 and i = 21 expects CAT-22.
            var expected = $"CAT-{i + 1:00}";
            if (e is null) { p.Add($"entries[{i}] 不能为 null。"); continue; }
            Required(e.EntryId, $"entries[{i}].entryId", p);
            Required(e.OriginalName, $"entries[{i}].originalName", p);
            Required(e.WindowsStatus, $"entries[{i}].windowsStatus", p);
            if (!string.Equals(e.EntryId, expected, StringComparison.Ordinal))
                p.Add($"entries[{i}].entryId 必须为 {expected}。");
            // The bound check keeps a list longer than 22 from indexing past OriginalNameOrder.
            // Extra entries skip only this name test.
            if (i < CatalogContract.OriginalNameOrder.Length
                && !string.Equals(e.OriginalName, CatalogContract.OriginalNameOrder[i], StringComparison.Ordinal))
                p.Add($"entries[{i}].originalName 不匹配冻结顺序。");
            // A null id or name is counted as an empty string, so two entries that both lack the
            // value are reported as duplicates.
            if (!ids.Add(e.EntryId ?? string.Empty)) p.Add($"重复 entryId：{e.EntryId}。");
            if (!names.Add(e.OriginalName ?? string.Empty)) p.Add($"重复 originalName：{e.OriginalName}。");
            if (!WindowsStatuses.Contains(e.WindowsStatus))
                p.Add($"entries[{i}].windowsStatus 不是允许的只读状态：{e.WindowsStatus}。");
            if (e.SourceCandidates is null) p.Add($"entries[{i}].sourceCandidates 不能为空。");
            else if (e.SourceCandidates.Count == 0) p.Add($"entries[{i}].sourceCandidates 不能为空容器。");
            else
            {
                // Source ids need to be unique only within a single entry. The same id may appear
                // under different entries.
                var sourceIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var s in e.SourceCandidates)
                {
                    if (s is null) { p.Add($"entries[{i}].sourceCandidates 不能包含 null。"); continue; }
                    Required(s.Id, "source.id", p); Required(s.Label, "source.label", p);
                    Required(s.Url, "source.url", p); Required(s.Kind, "source.kind", p);
                    Required(s.Scope, "source.scope", p); Required(s.OperatorId, "source.operatorId", p);
                    Required(s.FailureDomain, "source.failureDomain", p);
                    Required(s.EvidenceUrl, "source.evidenceUrl", p); Required(s.ObservedDate, "source.observedDate", p);
                    Required(s.ProbeStatus, "source.probeStatus", p);
                    if (!sourceIds.Add(s.Id)) p.Add($"重复 source id：{s.Id}。");
                    if (!Kinds.Contains(s.Kind)) p.Add($"source kind 不允许：{s.Kind}。");
                    if (!ProbeStatuses.Contains(s.ProbeStatus)) p.Add($"probeStatus 不允许：{s.ProbeStatus}。");
                    // For example, PAGE_HTTP_OK with a 404 or with no status is flagged, while one
                    // with 204 passes.
                    if (string.Equals(s.ProbeStatus, "PAGE_HTTP_OK", StringComparison.Ordinal)
                        && s.ProbeHttpStatus is null or < 200 or >= 300)
                        p.Add("PAGE_HTTP_OK 必须带有 200-299 的 probeHttpStatus。");
                    // HTTP_ERROR is flagged only with a 2xx status; with no status it passes.
                    if (string.Equals(s.ProbeStatus, "HTTP_ERROR", StringComparison.Ordinal)
                        && s.ProbeHttpStatus is >= 200 and < 300)
                        p.Add("HTTP_ERROR 不得伪装 200-299 的页面成功。");
                    if (s.Authority is not ("FIRST_PARTY" or "OFFICIAL_STORE"))
                        p.Add("authority 必须为 FIRST_PARTY 或 OFFICIAL_STORE。");
                    if (s.Enabled) p.Add("sourceCandidates 中 enabled 必须为 false。");
                    if (s.AudienceRole is not ("DOMESTIC_CANDIDATE" or "UPSTREAM_REFERENCE"))
                        p.Add("audienceRole 不合法。");
                    // Every source must carry NOT_RUN here; any other value, including null, is
                    // rejected.
                    if (s.MainlandNoVpnStatus != "NOT_RUN")
                        p.Add("本切片没有无VPN验收证据，不得写入已验证状态。");
                    // Only the page URL goes into the shared duplicate set. Evidence URLs receive
                    // null, so several sources may cite the same evidence.
                    ValidateUrl(s.Url, e.OriginalName, "url", urls, p);
                    ValidateUrl(s.EvidenceUrl, e.OriginalName, "evidenceUrl", null, p);
                }
            }
        }
        return p;
    }

    /// <summary>
    /// A blank value returns silently because Required has already reported it. Control characters
    /// and non-HTTPS URLs stop the remaining checks, since nothing after them is meaningful for
    /// such a value.
    /// </summary>
    private static void ValidateUrl(string value, string name, string field, HashSet<string>? urls, List<string> p)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (value.Any(char.IsControl)) { p.Add($"{name} 的 {field} 含控制字符。"); return; }
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        { p.Add($"{name} 的 {field} 必须是 HTTPS 网页。"); return; }
        // An https URI without an explicit port reports 443, so only an explicit other port such
        // as :8443, or embedded user info, is flagged.
        if (!string.IsNullOrEmpty(uri.UserInfo) || uri.Port is not (-1 or 443))
            p.Add($"{name} 的 {field} 含凭据或奇怪端口。");
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(uri.Host, out _)) p.Add($"{name} 的 {field} 不得指向 localhost 或 IP。");
        if (uri.Host.Equals("gitee.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".gitee.com", StringComparison.OrdinalIgnoreCase))
            p.Add("来源目录拒绝 Gitee 链接。");
        // AbsoluteUri normalizes scheme and host case, and the set ignores case, so two URLs that
        // differ only in letter case count as duplicates.
        if (urls is not null && !urls.Add(uri.AbsoluteUri)) p.Add($"重复 URL：{value}。");
        // Only the path is tested, so an installer extension in the query string does not trigger
        // this.
        if (new[] { ".exe", ".msi", ".zip", ".dmg", ".pkg", ".deb", ".appimage" }
            .Any(ext => uri.AbsolutePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            p.Add($"{name} 的 {field} 不能直接指向二进制或安装包。");
        if (field is "url" or "evidenceUrl")
        {
            var ok = OfficialHosts.TryGetValue(name ?? string.Empty, out var hosts)
                && hosts.Any(host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase));
            // For github.com the host-list result is replaced entirely: only the named
            // repositories pass, and every other name gets false. For example,
            // /ollama/ollama/releases passes and /ollama/other fails.
            if (uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
                ok = name switch
                {
                    "Ollama" => IsRepositoryPath(uri, "ollama", "ollama"),
                    "OpenClaw" => IsRepositoryPath(uri, "openclaw", "openclaw")
                        || IsRepositoryPath(uri, "openclaw", "openclaw-windows-node"),
                    _ => false,
                };
            // For this host only one exact detail path per name passes after a trailing slash is
            // trimmed. Any other name gets false, even when its host list contains this host.
            if (uri.Host.Equals("apps.microsoft.com", StringComparison.OrdinalIgnoreCase))
                ok = name switch
                {
                    "Claude" => uri.AbsolutePath.TrimEnd('/').Equals(
                        "/detail/9P6K58THS811", StringComparison.OrdinalIgnoreCase),
                    "元宝" => uri.AbsolutePath.TrimEnd('/').Equals(
                        "/detail/xpffrp4glns9lz", StringComparison.OrdinalIgnoreCase),
                    _ => false,
                };
            // This check runs independently of the host result, so an allowed host still fails
            // when it uses one of these download path segments.
            if (uri.AbsolutePath.Contains("/api/app/pkg/", StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.Contains("/api/desktop/", StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.Contains("/releases/download/", StringComparison.OrdinalIgnoreCase))
                p.Add($"{name} 的 {field} 不能把动态安装包路径当作网页。");
            // A null name is reported under the generic label.
            if (!ok) p.Add($"{name ?? "条目"} 的 {field} 不在官方 host 白名单。");
        }
    }

    /// <summary>
    /// Each value gets at most one message: blank is reported, and otherwise control characters are
    /// reported.
    /// </summary>
    private static void Required(string value, string field, List<string> p)
    {
        if (string.IsNullOrWhiteSpace(value)) { p.Add($"{field} 不能为空。"); return; }
        if (value.Any(char.IsControl)) p.Add($"{field} 含控制字符。");
    }

    /// <summary>
    /// The check accepts the repository root or anything beneath it, ignoring case. Requiring the
    /// slash means /ollama/ollama-extra does not count as /ollama/ollama.
    /// </summary>
    private static bool IsRepositoryPath(Uri uri, string owner, string repository)
    {
        var path = uri.AbsolutePath.TrimEnd('/');
        return string.Equals(path, $"/{owner}/{repository}", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith($"/{owner}/{repository}/", StringComparison.OrdinalIgnoreCase);
    }

    private static SourceDirectoryLoadResult Fail(string problem)
        => new(false, null, new[] { problem });
}
