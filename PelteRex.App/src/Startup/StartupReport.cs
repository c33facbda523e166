/*
 * Immutable snapshot of everything startup produced, handed to windows and check runners; callers
 * build variants with with-expressions, as the source-links checks do to simulate a failed catalog
 * or source directory.
 */
using PelteRex.Core.Catalog;
using PelteRex.Core.Diagnostics;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Release;
using PelteRex.Core.Status;
using PelteRex.Core.Transactions;

namespace PelteRex.App.Startup;

public sealed record StartupReport(
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    string RootPath,
    PelteRexPaths Paths,
    LocalDirectoryLayout Layout,
    CatalogLoadResult Catalog,
    SourceDirectoryLoadResult SourceDirectory,
    MediaIdentityResult MediaIdentity,
    RestrictedActionDecision RestrictedAction,
    UsageStatusReport UsageStatus,
    InMemoryLogSink LogSink,
    IReadOnlyList<string> Steps,
    FlowJourneyResult Flow,
    ReleaseDecision Release,
    bool DesignMode,
    string FailureReason)
{
    /// <summary>
    /// Defaults to an empty array, so a report built without it still yields a list.
    /// </summary>
    public IReadOnlyList<OpenTransactionStatus> OpenTransactions { get; init; } = Array.Empty<OpenTransactionStatus>();

    /// <summary>
    /// Readiness comes only from the Ok flag of each load result.
    /// </summary>
    public bool CatalogReady => Catalog.Ok;
    public bool SourceDirectoryReady => SourceDirectory.Ok;
    public string BannerText =>
        "本版本是隔离工程骨架：不下载真实 Agent、不写入真实配置、不访问 Alpha、不读取任何浏览器或其他项目凭据。";
}
