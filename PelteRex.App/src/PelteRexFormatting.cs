/*
 * Immutable row records for the catalog and source lists, whose computed properties build the
 * Chinese display strings from their fields.
 */
using System.Collections.Generic;

namespace PelteRex.App;

public sealed record CatalogRow(
    int Index,
    string OriginalName,
    string Identity,
    string StatusText,
    string? EntryId = null);

public sealed record SourceRow(
    int Index,
    string EntryId,
    string SourceId,
    string AgentName,
    string Label,
    string Kind,
    string Scope,
    string RoleText,
    string StatusText,
    string ObservedDate,
    string FailureDomain,
    string Url,
    string Note)
{
    /// <summary>
    /// States that the date comes from a stored record and that no network probe ran this time.
    /// </summary>
    public string ProbeDateText => $"探测记录日期：{ObservedDate}（历史记录，本次未联网探测）";
    public string FailureDomainText => $"失败域：{FailureDomain}";
}

public sealed record SourceAgentRow(
    int Index,
    string EntryId,
    string OriginalName,
    string Note,
    IReadOnlyList<SourceRow> Sources)
{
    /// <summary>
    /// For example, index 3 with two sources reads "3. Name（2 个来源）".
    /// </summary>
    public string DisplayText => $"{Index}. {OriginalName}（{Sources.Count} 个来源）";
}
