using PelteRex.Core.Catalog;
using PelteRex.Core.Config;

namespace PelteRex.Core.Agents;

/// <summary>冻结记录的阶段：研究快照 → 可建适配夹具 → 可真实写入；Blocked 表示已确认不具备条件。</summary>
public enum FreezeStatus
{
    /// <summary>
    /// The validator rejects any cast value outside these four members.
    /// </summary>
    ResearchSnapshot,
    ReadyForAdapterFixture,
    VerifiedForWrite,
    Blocked,
}

/// <summary>单项证据是否已核验。默认未核验。</summary>
public enum EvidenceState
{
    Unverified,
    Verified,
}

/// <summary>官方对 Alpha 这类第三方服务的政策。默认未核验。</summary>
public enum AlphaPolicyState
{
    Unverified,
    Permitted,
    Prohibited,
}

/// <summary>官方地区准入。默认未核验。</summary>
public enum RegionalAdmissionState
{
    Unverified,
    Admitted,
    NotAdmitted,
}

/// <summary>按目录条目 id 查找的冻结记录集合。</summary>
public sealed class AgentFreezeRegistry
{
    public AgentFreezeRegistry(IEnumerable<AgentFreezeRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Records are copied once, so later changes to the passed sequence are not seen.
        Records = records.ToList();
    }

    public IReadOnlyList<AgentFreezeRecord> Records { get; }

    /// <summary>
    /// Ids match ordinally; with duplicate ids the first record wins, and an unknown id gives null.
    /// </summary>
    public AgentFreezeRecord? Find(string catalogEntryId) =>
        Records.FirstOrDefault(record => string.Equals(record.CatalogEntryId, catalogEntryId, StringComparison.Ordinal));
}

public static class FreezeRecordFactory
{
    /// <summary>
    /// One ResearchSnapshot record per catalog entry, in catalog order. Only what the catalog
    /// states is copied; every condition a write would need stays unverified, so no record ever
    /// allows a fixture or a real write.
    /// </summary>
    public static AgentFreezeRegistry FromCatalog(AgentCatalogDocument catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        return new AgentFreezeRegistry(catalog.Entries.Select(entry =>
        {
            // Only the first source is recorded. An entry without a source gets empty source
            // fields.
            var source = CatalogPresentation.Sources(catalog, entry.Id).FirstOrDefault();
            return new AgentFreezeRecord(
                CatalogEntryId: entry.Id,
                ProductId: entry.Id,
                OriginalName: entry.OriginalName,
                CatalogRevision: catalog.CatalogRevision,
                ExactVersion: entry.WindowsArtifact.Version ?? string.Empty,
                WindowsArchitecture: entry.WindowsArtifact.Architecture ?? string.Empty,
                LegalDownloadSourceUrl: source?.Url ?? string.Empty,
                LegalDownloadSourcePublisher: source?.PublisherType ?? string.Empty,
                LegalDownloadSourceObservedDate: source?.ObservedDate ?? string.Empty,
                LicenseVerified: EvidenceState.Unverified,
                LicenseNote: entry.DistributionPermission,
                RedistributionPermitted: false,
                NativeConfigPath: string.Empty,
                ConfigFields: [],
                ConfigFormat: string.Empty,
                Restart: RestartRequirement.Unknown,
                ThirdPartyConfigDocumented: EvidenceState.Unverified,
                AlphaPolicy: AlphaPolicyState.Unverified,
                AlphaPolicyReference: string.Empty,
                RegionalAdmission: RegionalAdmissionState.Unverified,
                OfficialRulesAndRegionalConditions: string.Empty,
                EvidenceDate: entry.RegionalAvailability.ObservedDate.Length > 0
                    ? entry.RegionalAvailability.ObservedDate
                    : catalog.Date,
                AdapterEvidenceReference: string.Empty,
                UnverifiedItems: SnapshotUnverifiedItems,
                SourceIds: entry.SourceIds.ToList(),
                Status: FreezeStatus.ResearchSnapshot,
                Notes: $"由目录 {catalog.CatalogRevision} 生成的研究快照，不是已核验记录。");
        }));
    }

    /// <summary>
    /// This list must stay non-empty, because the validator requires a research snapshot to list
    /// its unverified items. All records share the same list instance.
    /// </summary>
    private static readonly IReadOnlyList<string> SnapshotUnverifiedItems =
        ["具体版本", "Windows 架构", "许可", "原生配置路径", "配置字段", "配置格式", "重启要求", "第三方配置说明", "Alpha 政策", "地区准入"];
}

public static class AgentFreezeValidator
{
    /// <summary>
    /// Every problem is collected. Each status needs the identity fields and at least one source;
    /// a research snapshot must list what is unverified, Blocked must give its reason, and the two
    /// higher statuses need the adapter facts, VerifiedForWrite also the download source, licence,
    /// Alpha policy and regional admission, with nothing left unverified.
    /// </summary>
    public static FreezeValidationResult Validate(AgentFreezeRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var problems = new List<string>();
        // A whitespace-only value counts as empty.
        void Require(string? value, string field)
        {
            if (string.IsNullOrWhiteSpace(value)) problems.Add($"{field} 不能为空。");
        }

        if (!Enum.IsDefined(record.Status)) problems.Add($"冻结状态未定义：{record.Status}。");
        Require(record.CatalogEntryId, "CatalogEntryId");
        Require(record.OriginalName, "OriginalName");
        Require(record.EvidenceDate, "EvidenceDate");
        // The revision must match the frozen one at every status, so a snapshot built from another
        // catalog revision fails too.
        if (!string.Equals(record.CatalogRevision, CatalogContract.ExpectedRevision, StringComparison.Ordinal))
            problems.Add($"CatalogRevision 不是冻结目录修订：{record.CatalogRevision}。");
        if (record.SourceIds is not { Count: > 0 }) problems.Add("SourceIds 至少需要一个来源。");

        if (record.Status == FreezeStatus.ResearchSnapshot && record.UnverifiedItems is not { Count: > 0 })
            problems.Add("研究快照必须列出未核验项。");
        if (record.Status == FreezeStatus.Blocked) Require(record.Notes, "Notes（Blocked 原因）");

        // The adapter facts are required for both higher statuses, not only for VerifiedForWrite.
        if (record.Status is FreezeStatus.ReadyForAdapterFixture or FreezeStatus.VerifiedForWrite)
        {
            Require(record.ProductId, "ProductId");
            Require(record.ExactVersion, "ExactVersion");
            Require(record.WindowsArchitecture, "WindowsArchitecture");
            Require(record.NativeConfigPath, "NativeConfigPath");
            Require(record.ConfigFormat, "ConfigFormat");
            Require(record.AdapterEvidenceReference, "AdapterEvidenceReference");
            if (record.ConfigFields is not { Count: > 0 }) problems.Add("ConfigFields 至少需要一个字段。");
            if (record.Restart == RestartRequirement.Unknown) problems.Add("重启要求未知。");
            if (record.ThirdPartyConfigDocumented != EvidenceState.Verified) problems.Add("第三方配置说明未核验。");
        }

        if (record.Status == FreezeStatus.VerifiedForWrite)
        {
            // A relative or http address fails this check.
            if (!Uri.TryCreate(record.LegalDownloadSourceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                problems.Add("LegalDownloadSourceUrl 必须是 https 绝对地址。");
            Require(record.LegalDownloadSourcePublisher, "LegalDownloadSourcePublisher");
            Require(record.LegalDownloadSourceObservedDate, "LegalDownloadSourceObservedDate");
            if (record.LicenseVerified != EvidenceState.Verified) problems.Add("许可未核验。");
            // Prohibited and Permitted both pass here. Only Unverified is reported.
            if (record.AlphaPolicy == AlphaPolicyState.Unverified) problems.Add("Alpha 政策未核验。");
            if (record.RegionalAdmission == RegionalAdmissionState.Unverified) problems.Add("地区准入未核验。");
            // A null list passes, the same as an empty one.
            if (record.UnverifiedItems is { Count: > 0 }) problems.Add("可真实写入的记录不得留有未核验项。");
        }

        return new FreezeValidationResult(problems.Count == 0, problems);
    }
}
