using PelteRex.Core.Agents;
using PelteRex.Core.Branding;
using PelteRex.Core.Catalog;
using PelteRex.Core.Download;
using PelteRex.Core.Flow;
using PelteRex.Core.Media;
using PelteRex.Core.Status;
using PelteRex.Core.Transactions;

namespace PelteRex.App.Startup;

/// <summary>启动走查：只读地走一遍中文新手流程（不联网、不写入），把每一步与各项判定记成 FlowJourneyResult。</summary>
public static class FlowJourney
{
    /// <summary>
    /// Walks Welcome, ChooseAgent and PrepareAgent for the first catalog entry, plus Recovery when
    /// transactions are open. The navigator is the blocked one, so neither open request can start a
    /// browser; the download plan is only computed, never executed.
    /// </summary>
    public static FlowJourneyResult Run(
        CatalogLoadResult load,
        MediaIdentityResult media,
        IReadOnlyList<OpenTransactionStatus> openTransactions,
        string downloadsDirectory)
    {
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(media);
        ArgumentNullException.ThrowIfNull(openTransactions);
        // A CatalogLoadResult carries a Catalog only when Ok, so a failed load stops here instead
        // of producing a partial walk.
        AgentCatalogDocument catalog = load.Catalog
            ?? throw new ArgumentException("目录未装载：不能走查新手流程。", nameof(load));

        var flow = new NoviceFlow(
            catalog, CatalogBinding.FromLoad(load, load.Ok), BlockedExternalNavigator.Instance, media, openTransactions);
        // The state is recorded once before Start and once after it, so the Welcome screen is
        // captured as it was first shown.
        var steps = new List<FlowJourneyStep> { Describe(flow.State), Describe(flow.Start()) };
        // A catalog that passed CatalogStartup validation has exactly ExpectedItemCount entries,
        // so index 0 exists.
        steps.Add(Describe(flow.SelectAgent(catalog.Entries[0].Id)));

        // The plan is only computed. A null plan is reported as NO_PLAN.
        DownloadPlanResult? plan = flow.CreateDownloadPlan(downloadsDirectory);
        // The same entry is requested twice, without and with an explicit click, so both reason
        // codes end up in the result. Only the first URL is kept, for its host.
        var (url, first) = flow.OpenOfficialEntry(userClickedExplicitly: false);
        var (_, second) = flow.OpenOfficialEntry(userClickedExplicitly: true);

        // The walk never confirms the original media in a live session, so recovery is decided as
        // if it were unconfirmed.
        RecoveryDecision recovery = RecoveryAuthorizationPolicy.Decide(
            media, hasOpenTransaction: openTransactions.Count > 0, liveSessionConfirmedOriginalMedia: false);
        if (openTransactions.Count > 0)
        {
            steps.Add(Describe(flow.ExplainRecovery(recovery, openTransactions.Select(item => item.ChineseMessage).ToList())));
        }

        // Every record from FromCatalog is a ResearchSnapshot, so the fixture and write counts
        // show whether that rule still holds.
        var freeze = FreezeRecordFactory.FromCatalog(catalog).Records;
        return new FlowJourneyResult(
            steps,
            NoviceFlow.Alpha.Count,
            AlphaEntries.HasRequiredAffiliateParameter(AlphaEntries.RegisterUrl),
            plan?.ReasonCode ?? "NO_PLAN",
            Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty,
            first.ReasonCode,
            second.ReasonCode,
            recovery.Mode.ToString(),
            recovery.ChineseMessage,
            NoviceFlow.ForbiddenCapabilities.Count,
            UsageSummary(flow.State),
            freeze.Count(record => record.Status == FreezeStatus.ResearchSnapshot),
            freeze.Count(record => record.AllowsAdapterFixture),
            freeze.Count(record => record.AllowsRealWrite));
    }

    private static FlowJourneyStep Describe(FlowState state) =>
        new(state.Step.ToString(), state.Heading, state.BlockedReasons.Count, state.CanPreview, state.CanApply);

    /// <summary>Each usage layer with its own text; a state without usage reads as not run.</summary>
    private static string UsageSummary(FlowState state) => string.Join(" / ",
        (state.Usage ?? UsageStatusRules.NotRun()).Layers.Select(layer => $"{layer.Layer}：{layer.ChineseText}"));
}
