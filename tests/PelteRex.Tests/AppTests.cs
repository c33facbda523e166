/*
 * Runs the start-up self-check, the flow walkthrough, the offline mock loop and two small helpers
 * against a fresh temporary home directory. The tamper cases copy a shipped data file with one
 * extra byte and point that file's override environment variable at the copy, so its pinned hash
 * no longer matches. Dispose clears those variables and PELTEREX_HOME and removes the home, so no
 * state leaks into the next test.
 */
using System.Text.Json;
using PelteRex.App.Flow;
using PelteRex.App.Startup;
using PelteRex.App.Updates;
using PelteRex.Core.Catalog;
using PelteRex.Core.Media;
using PelteRex.Core.Transactions;
using Xunit;

namespace PelteRex.Tests;

/// <summary>These tests set process-wide environment variables, so they run alone.</summary>
[CollectionDefinition(nameof(AppTests), DisableParallelization = true)]
public sealed class AppTestsCollection { }

[Collection(nameof(AppTests))]
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named home.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "pelterex-app-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(CatalogData.OverrideVariable, null);
        Environment.SetEnvironmentVariable(SourceDirectoryData.OverrideVariable, null);
        Environment.SetEnvironmentVariable("PELTEREX_HOME", null);
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public void Startup_self_check_with_the_shipped_data_is_ready_but_refuses_restricted_actions_and_release()
    {
        var report = PelteRexBootstrapper.Run(_home);

        Assert.True(report.CatalogReady);
        Assert.True(report.SourceDirectoryReady);
        Assert.False(report.DesignMode);
        // Bootstrapping must create every listed subdirectory under the home; the name doubles as
        // the failure message.
        Assert.All(new[] { "config", "logs", "diagnostics", "journal", "backups", "staging", "downloads", "records", "state" },
            name => Assert.True(Directory.Exists(Path.Combine(_home, name)), name));
        Assert.False(report.RestrictedAction.Allowed);
        // Even with ready data the walkthrough stops after PrepareAgent, and the second-open
        // decision and the release stay blocked.
        Assert.Equal(new[] { "Welcome", "ChooseAgent", "PrepareAgent" }, report.Flow.Steps.Select(step => step.Step));
        Assert.Equal("BLOCKED_THIS_PHASE", report.Flow.SecondOpenDecision);
        Assert.False(report.Release.Allowed);
        Assert.NotEmpty(report.Release.Blockers);
    }

    /// <summary>Points the override variable at a copy of the shipped file with one byte appended.</summary>
    private void Tamper(string fileName, string overrideVariable)
    {
        Directory.CreateDirectory(_home);
        var tampered = Path.Combine(_home, fileName);
        // Copies the shipped bytes and appends one space, which changes the SHA-256 while leaving
        // the JSON text parseable.
        File.WriteAllBytes(tampered, [.. File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", fileName)), (byte)' ']);
        Environment.SetEnvironmentVariable(overrideVariable, tampered);
    }

    [Fact]
    public void Startup_self_check_with_a_tampered_catalog_is_read_only_with_the_reason_and_runs_no_walkthrough()
    {
        Tamper(CatalogData.FileName, CatalogData.OverrideVariable);

        var report = PelteRexBootstrapper.Run(_home);

        Assert.False(report.CatalogReady);
        // A broken catalog switches to design mode: no steps run, the download plan reason is
        // NOT_RUN, the recovery summary quotes the failure reason, and the release has exactly one
        // blocker.
        Assert.True(report.DesignMode);
        Assert.NotEmpty(report.Flow.RecoverySummary);
        Assert.Contains(report.Flow.RecoverySummary, report.FailureReason);
        Assert.Empty(report.Flow.Steps);
        Assert.Equal("NOT_RUN", report.Flow.DownloadPlanReason);
        Assert.False(report.Release.Allowed);
        Assert.Single(report.Release.Blockers);
    }

    [Fact]
    public void Startup_self_check_with_a_tampered_source_directory_keeps_the_catalog_and_the_walkthrough()
    {
        Tamper(SourceDirectoryData.FileName, SourceDirectoryData.OverrideVariable);

        var report = PelteRexBootstrapper.Run(_home);

        Assert.False(report.SourceDirectoryReady);
        // A broken source directory only adds a step that begins with its unavailable message; the
        // catalog stays ready and the walkthrough still produces steps.
        Assert.Contains(report.Steps, step => step.StartsWith("来源目录不可用", StringComparison.Ordinal));
        Assert.True(report.CatalogReady);
        Assert.NotEmpty(report.Flow.Steps);
    }

    [Fact]
    public void Walkthrough_with_an_open_transaction_ends_in_recovery_decided_by_the_medium()
    {
        var load = CatalogStartup.Load(Path.Combine(AppContext.BaseDirectory, "data", CatalogData.FileName), CatalogContract.ExpectedSha256).Load;
        // The medium is reported absent, and the policy decides the open transaction's recovery
        // authorization from that medium.
        var media = new MediaIdentityResult(MediaIdentityOutcome.Absent, "TEST", "测试介质", "2026-10-02");
        var open = new OpenTransactionStatus("TX-1", TransactionPhase.Applying,
            RecoveryAuthorizationPolicy.Decide(media, true, false), ["config.json"], "写入中断");

        var journey = FlowJourney.Run(load, media, [open], _home);

        // With an open transaction the fourth and last step is Recovery, and the journey demands
        // read-only recovery.
        Assert.Equal("Recovery", journey.Steps[^1].Step);
        Assert.Equal("ReadOnlyRecoveryRequired", journey.RecoveryMode);
        Assert.Equal(4, journey.Steps.Count);
    }

    [Fact]
    public void Offline_mock_loop_writes_the_key_on_apply_removes_it_on_restore_and_never_previews_plaintext()
    {
        // PELTEREX_HOME points the mock loop at the temporary home; Dispose clears it again.
        Environment.SetEnvironmentVariable("PELTEREX_HOME", _home);
        var output = Path.Combine(_home, "evidence", "mock-loop.json");

        var exitCode = MockLoopRunner.Run(output);

        using var evidence = JsonDocument.Parse(File.ReadAllText(output));
        var root = evidence.RootElement;
        // The evidence records that the key was written on apply, was gone after restore and was
        // never shown in plain text in the preview; exit code 0 goes with the pass verdict.
        Assert.Equal("PASS_OFFLINE_MOCK_LOOP", root.GetProperty("Verdict").GetString());
        Assert.True(root.GetProperty("KeyWasWrittenOnApply").GetBoolean());
        Assert.False(root.GetProperty("KeyPresentAfterRestore").GetBoolean());
        Assert.False(root.GetProperty("PreviewShowsPlaintext").GetBoolean());
        Assert.Equal("Idle", root.GetProperty("Steps")[0].GetProperty("StepState").GetString());
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void Ui_gate_file_comparison_matches_paths_ignoring_case_and_sorts_each_list()
    {
        // Worked case: "a" and "A" hold the same value and count as one unchanged path; b goes
        // from 2 to 3; d disappears; c and e are new, and Created comes back as c, e although e
        // was added first.
        var before = new Dictionary<string, string> { ["a"] = "1", ["b"] = "2", ["d"] = "5" };
        var after = new Dictionary<string, string> { ["A"] = "1", ["b"] = "3", ["e"] = "4", ["c"] = "4" };

        var delta = UiGateEvidence.Compare(before, after);

        Assert.Equal(new[] { "c", "e" }, delta.Created);
        Assert.Equal(new[] { "b" }, delta.Changed);
        Assert.Equal(new[] { "d" }, delta.Deleted);
    }

    [Fact]
    public void Agent_guides_cover_the_22_catalog_ids_with_every_text_filled_and_unknown_ids_fall_back()
    {
        // Builds CAT-01 to CAT-22 with two-digit padding; the guide ids must be exactly this set.
        var ids = Enumerable.Range(1, 22).Select(i => $"CAT-{i:00}").ToArray();

        Assert.True(AgentGuide.All.Select(guide => guide.Id).ToHashSet().SetEquals(ids));
        Assert.All(ids.Select(AgentGuide.For), guide => Assert.All(
            new[] { guide.Manufacturer, guide.ShortDescription, guide.WhatItDoes, guide.BestFor, guide.WhyChoose, guide.BeforeYouStart },
            text => Assert.False(string.IsNullOrWhiteSpace(text), guide.Id)));
        // Lookup is case-sensitive: the lowercase id gets the shared Unknown guide rather than
        // CAT-01's.
        Assert.Same(AgentGuide.Unknown, AgentGuide.For("cat-01"));
    }
}
