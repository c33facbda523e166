namespace PelteRex.App.Startup;

/// <summary>
/// 软件库检查：窗口渲染后运行新手说明界面检查（S10-GUIDE-UI）与镜像降级后端检查（S10-WIN-BACKEND，合成 HTTP、
/// 不联网），写 JSON 证据并以 0/1 退出。后端夹具写在证据文件旁的「&lt;证据名&gt;-fixtures」目录里。
/// </summary>
internal static class WindowsUpdateUiRunner
{
    public const string Argument = "--windows-update-check";
    public const string Scope = "WPF_SOFTWARE_LIBRARY_GUIDE_AND_SYNTHETIC_MIRROR_FALLBACK_NOT_REAL_DISTRIBUTION";

    /// <summary>
    /// The checks run only after the window has rendered. EvidenceRun writes the verdict under
    /// Scope.
    /// </summary>
    public static void Schedule(App app, MainWindow window, StartupReport report, string outputPath) =>
        EvidenceRun.AfterRender(app, window, report, outputPath, Scope, "PASS_WINDOWS_UPDATE_CHECK", "FAIL_WINDOWS_UPDATE_CHECK",
            async () =>
            {
                // Guide UI checks come first and backend checks are appended after them, so the
                // evidence keeps that order.
                var checks = new List<AlphaQuotaUiCheck>(await BeginnerUiChecks.RunAsync(window, report));
                var fullPath = Path.GetFullPath(outputPath);
                // For example, out/report.json puts its fixtures in out/report-fixtures.
                var fixtures = Path.Combine(Path.GetDirectoryName(fullPath)!, Path.GetFileNameWithoutExtension(fullPath) + "-fixtures");
                foreach (var check in await WindowsMirrorFallbackChecks.RunAsync(report, fixtures))
                {
                    // The backend tuples are mapped to the same check type so both sets share one
                    // list.
                    checks.Add(new AlphaQuotaUiCheck(check.id, check.passed, check.detail));
                }

                return checks;
            });
}
