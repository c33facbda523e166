/*
 * Turns an agent catalog document into display-ready rows and per-entry source lists. Rows walks
 * the entries in order, guesses each entry's product form from keywords and derives the Windows
 * distribution form from that guess and the artifact data. It then composes an explanatory note
 * from the distribution form, configuration status and policy gate. Sources resolves one entry by
 * id and maps its source ids to records, and FormText and DistributionText give labels for the
 * enum values; none of these methods share state.
 */
using System.Text.RegularExpressions;
using PelteRex.Core.Catalog;

namespace PelteRex.Core.Catalog;

/// <summary>
/// One flattened view of a catalog entry; Index is 1-based, and Rows sets both Allowed flags to
/// false for every entry.
/// </summary>
public sealed record CatalogDisplayRow(
    int Index,
    string EntryId,
    string OriginalName,
    string ProductIdentity,
    AgentProductForm ProductForm,
    bool ProductFormIsHeuristic,
    string OfficialEntryText,
    string OfficialEntryUrl,
    WindowsDistributionForm WindowsForm,
    string Version,
    string Architecture,
    string LicenseStatus,
    string EvidenceDate,
    string ConfigStatus,
    string AlphaStatus,
    string MainlandNoVpnStatus,
    bool DownloadAllowed,
    bool AutoConfigAllowed,
    string HonestNote);

public static class CatalogPresentation
{
    public static IReadOnlyList<CatalogDisplayRow> Rows(AgentCatalogDocument catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var rows = new List<CatalogDisplayRow>();
        for (var i = 0; i < catalog.Entries.Count; i++)
        {
            var entry = catalog.Entries[i];
            var (form, heuristic) = InferProductForm(entry);
            var distribution = InferDistributionForm(entry, form);
            // Only the first listed source supplies OfficialEntryUrl; if the lookup fails, source
            // stays null and the URL becomes empty.
            var sourceId = entry.SourceIds.FirstOrDefault() ?? string.Empty;
            catalog.Sources.TryGetValue(sourceId, out var source);
            // Index counts from 1, so the third entry shows 3; EvidenceDate falls back to the
            // catalog-wide date when the entry's observed date is empty, and a null version or
            // architecture gets a fixed placeholder text.
            rows.Add(new CatalogDisplayRow(
                Index: i + 1,
                EntryId: entry.Id,
                OriginalName: entry.OriginalName,
                ProductIdentity: entry.ProductIdentity,
                ProductForm: form,
                ProductFormIsHeuristic: heuristic,
                OfficialEntryText: entry.OfficialAccess,
                OfficialEntryUrl: source?.Url ?? string.Empty,
                WindowsForm: distribution,
                Version: entry.WindowsArtifact.Version ?? "未冻结",
                Architecture: entry.WindowsArtifact.Architecture ?? "未冻结",
                LicenseStatus: entry.DistributionPermission,
                EvidenceDate: entry.RegionalAvailability.ObservedDate.Length > 0
                    ? entry.RegionalAvailability.ObservedDate
                    : catalog.Date,
                ConfigStatus: entry.ThirdPartyConfiguration.Status,
                AlphaStatus: entry.Runtime.Alpha,
                MainlandNoVpnStatus: entry.Runtime.MainlandNoVpn,
                DownloadAllowed: false,
                AutoConfigAllowed: false,
                HonestNote: BuildHonestNote(entry, distribution)));
        }

        return rows;
    }

    /// <summary>
    /// Matches the id exactly and case-sensitively, taking the first entry if ids repeat; an
    /// unknown id gives an empty list, and source ids missing from Sources are skipped while the
    /// listed order is kept.
    /// </summary>
    public static IReadOnlyList<DownloadSourceRecord> Sources(AgentCatalogDocument catalog, string entryId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var entry = catalog.Entries.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, entryId, StringComparison.Ordinal));
        if (entry is null)
        {
            return Array.Empty<DownloadSourceRecord>();
        }

        var list = new List<DownloadSourceRecord>();
        foreach (var sourceId in entry.SourceIds)
        {
            if (!catalog.Sources.TryGetValue(sourceId, out var source))
            {
                continue;
            }

            list.Add(new DownloadSourceRecord(
                sourceId,
                source.Title,
                source.Url,
                source.PublisherType,
                source.RetrievalMethod,
                source.ObservedDate,
                source.Limitation));
        }

        return list;
    }

    /// <summary>
    /// Any value not listed, Unknown included, gets the undetermined-form label.
    /// </summary>
    public static string FormText(AgentProductForm form) => form switch
    {
        AgentProductForm.Web => "网页产品",
        AgentProductForm.DesktopApp => "桌面客户端",
        AgentProductForm.Cli => "命令行工具",
        AgentProductForm.LocalService => "本地服务",
        _ => "形态未确定"
    };

    /// <summary>
    /// NotFrozen and any other unlisted value share the not-frozen label.
    /// </summary>
    public static string DistributionText(WindowsDistributionForm form) => form switch
    {
        WindowsDistributionForm.Installer => "Windows 安装包",
        WindowsDistributionForm.Portable => "Windows 免安装包",
        WindowsDistributionForm.WebOnly => "仅网页入口",
        _ => "发行物未冻结"
    };

    /// <summary>
    /// Plain substring checks on lowercased text, with "cli" only as a whole word; first match
    /// wins, so an entry mentioning both "cli" and "web" becomes Cli. The result is always flagged
    /// heuristic, even for Unknown.
    /// </summary>
    private static (AgentProductForm Form, bool Heuristic) InferProductForm(AgentCatalogEntry entry)
    {
        // The space keeps the two texts from merging into false words, and lowercasing lets "Web"
        // or "CLI" match the lowercase checks below.
        var text = (entry.OfficialAccess + " " + entry.ProductIdentity).ToLowerInvariant();
        // The lookarounds reject "cli" next to an ASCII letter, so "client" does not match but
        // "cli-tool" does.
        if (text.Contains("命令行", StringComparison.Ordinal) || Regex.IsMatch(text, "(?<![a-z])cli(?![a-z])"))
        {
            return (AgentProductForm.Cli, true);
        }

        if (text.Contains("本地服务", StringComparison.Ordinal) || text.Contains("localhost", StringComparison.Ordinal))
        {
            return (AgentProductForm.LocalService, true);
        }

        if (text.Contains("网页", StringComparison.Ordinal) || text.Contains("web", StringComparison.Ordinal))
        {
            return (AgentProductForm.Web, true);
        }

        // These checks run last, so "web app" has already been classed as Web.
        if (text.Contains("app", StringComparison.Ordinal)
            || text.Contains("客户端", StringComparison.Ordinal)
            || text.Contains("安装", StringComparison.Ordinal))
        {
            return (AgentProductForm.DesktopApp, true);
        }

        return (AgentProductForm.Unknown, true);
    }

    /// <summary>
    /// An entry counts as WebOnly only when the artifact is unfrozen or has no URL and the guessed
    /// form is Web; a frozen artifact with a URL yields Portable or Installer even for a Web
    /// product.
    /// </summary>
    private static WindowsDistributionForm InferDistributionForm(AgentCatalogEntry entry, AgentProductForm form)
    {
        if (!entry.WindowsArtifact.IsFrozen || entry.WindowsArtifact.DownloadUrl is null)
        {
            return form == AgentProductForm.Web
                ? WindowsDistributionForm.WebOnly
                : WindowsDistributionForm.NotFrozen;
        }

        var url = entry.WindowsArtifact.DownloadUrl;
        // A case-insensitive substring test, so a URL ending in "Tool.ZIP" gives Portable; every
        // other frozen URL is treated as Installer.
        if (url.Contains("portable", StringComparison.OrdinalIgnoreCase)
            || url.Contains("zip", StringComparison.OrdinalIgnoreCase))
        {
            return WindowsDistributionForm.Portable;
        }

        return WindowsDistributionForm.Installer;
    }

    /// <summary>
    /// The note always opens with the snapshot disclaimer; Installer and Portable add no
    /// distribution sentence, and the configuration check needs an exact "NOT_DOCUMENTED" match.
    /// </summary>
    private static string BuildHonestNote(AgentCatalogEntry entry, WindowsDistributionForm distribution)
    {
        var lines = new List<string> { "目录是研究快照，不是已支持清单。" };
        if (distribution == WindowsDistributionForm.WebOnly)
        {
            lines.Add("该条目只有官方网页入口，不伪造 Windows 安装包。");
        }
        else if (distribution == WindowsDistributionForm.NotFrozen)
        {
            lines.Add("Windows 发行物未冻结：不得进入已验证下载或安装路径。");
        }

        if (entry.ThirdPartyConfiguration.Status == "NOT_DOCUMENTED")
        {
            lines.Add("本轮未检出官方第三方配置说明；未实测前不承诺自动配置。");
        }

        if (entry.OfficialPolicyGate.PresetDisabled)
        {
            lines.Add("预设资格未验证，保持禁用。");
        }

        return string.Join(" ", lines);
    }
}
