using System.Text;
using System.Text.Json;

namespace PelteRex.App.Startup;

/// <summary>冒烟检查：窗口渲染后运行 Alpha 额度面板的界面检查（本地 mock 响应、假凭据，不访问 Alpha），写 JSON 证据并以 0/1 退出。</summary>
internal static class SmokeRunner
{
    public const string Scope = "WPF_SMOKE_ALPHA_QUOTA_UI_CHECKS_LOCAL_MOCK_NOT_REAL_ALPHA";

    public static void Schedule(App app, MainWindow window, StartupReport report, string outputPath) =>
        EvidenceRun.AfterRender(app, window, report, outputPath, Scope, "PASS_SMOKE", "FAIL_SMOKE",
            async () => await AlphaQuotaUiChecks.RunAsync());
}

/// <summary>SmokeRunner 与 WindowsUpdateUiRunner 共用的收尾：等首次渲染、运行检查、写证据、退出。</summary>
internal static class EvidenceRun
{
    /// <summary>
    /// Runs once the window has rendered. A suite that throws is recorded as a failed check, so the
    /// evidence is still written and the exit code is 1.
    /// </summary>
    internal static void AfterRender(App app, MainWindow window, StartupReport report, string outputPath,
        string scope, string pass, string fail, Func<Task<IReadOnlyList<AlphaQuotaUiCheck>>> run)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        async void OnRendered(object? sender, EventArgs e)
        {
            window.ContentRendered -= OnRendered;
            IReadOnlyList<AlphaQuotaUiCheck> checks;
            try
            {
                checks = await run();
            }
            catch (Exception exception)
            {
                checks = [new AlphaQuotaUiCheck("RUNNER", false, exception.GetType().Name + "：" + exception.Message)];
            }

            app.Shutdown(Write(report, outputPath, scope, pass, fail, checks));
        }

        window.ContentRendered += OnRendered;
    }

    /// <summary>Every check must pass for 0; an empty list counts as a failure.</summary>
    private static int Write(StartupReport report, string outputPath, string scope, string pass, string fail,
        IReadOnlyList<AlphaQuotaUiCheck> checks)
    {
        var passed = checks.Count > 0 && checks.All(check => check.passed);
        var evidence = new
        {
            scope,
            run_id = Environment.GetEnvironmentVariable("PELTEREX_VERIFY_RUN_ID") ?? string.Empty,
            catalog_ready = report.CatalogReady,
            design_mode = report.DesignMode,
            source_directory_ready = report.SourceDirectoryReady,
            restricted_action = report.RestrictedAction.ReasonCode,
            release_allowed = report.Release.Allowed,
            checks,
            result = passed ? pass : fail,
            exit_code = passed ? 0 : 1
        };
        var fullPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        return passed ? 0 : 1;
    }
}
