/*
 * Immutable outcome of one download, carrying the local path, the actual hash, a message and the
 * recorded steps.
 */
namespace PelteRex.Core.Download;

public sealed record DownloadResult(DownloadOutcomeKind Outcome, string? LocalPath,
    string? ActualSha256, string ChineseMessage, IReadOnlyList<string> Steps)
{
    /// <summary>
    /// Only the Completed outcome counts as success; every other kind is a failure.
    /// </summary>
    public bool IsSuccess => Outcome == DownloadOutcomeKind.Completed;
}
