/*
 * Starts the WPF app by reading optional command-line switches, running the bootstrapper once, and
 * then either exporting source links with no window or showing the main window and handing it to
 * whichever runner the switches ask for. Order matters: source links exits before any window
 * exists, and the Windows Update check returns before smoke, mock loop or UI gate are looked at.
 */
using System;
using System.Windows;
using PelteRex.App.Flow;
using PelteRex.App.Startup;

namespace PelteRex.App;

public partial class App
{
    public const string SmokeArgument = "--smoke";
    public const string MockLoopArgument = "--mock-loop";
    public const string UiGateArgument = "--ui-gate";
    public const string SourceLinksArgument = "--source-links";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var smokePath = ParseSmokePath(e.Args);
        var mockLoopPath = ParseArgumentPath(e.Args, MockLoopArgument, "pelterex-mock-loop.json");
        var uiGatePath = ParseArgumentPath(e.Args, UiGateArgument, "pelterex-ui-gate.json");
        var sourceLinksPath = ParseArgumentPath(e.Args, SourceLinksArgument, "pelterex-source-links.json");
        var windowsUpdatePath = ParseArgumentPath(e.Args, WindowsUpdateUiRunner.Argument, "pelterex-windows-update-check.json");
        var report = PelteRexBootstrapper.Run();
        if (sourceLinksPath is not null)
        {
            Shutdown(SourceLinksRunner.Run(report, sourceLinksPath));
            return;
        }

        var window = new MainWindow(report);
        MainWindow = window;
        window.Show();
        if (windowsUpdatePath is not null)
        {
            WindowsUpdateUiRunner.Schedule(this, window, report, windowsUpdatePath);
            return;
        }
        // Smoke is only scheduled and does not return, so a mock loop or UI gate on the same
        // command line still runs and shuts the app down.
        if (smokePath is not null)
        {
            SmokeRunner.Schedule(this, window, report, smokePath);
        }
        if (mockLoopPath is not null)
        {
            var exitCode = MockLoopRunner.Run(mockLoopPath);
            Shutdown(exitCode);
            return;
        }
        if (uiGatePath is not null)
        {
            var exitCode = UiGateRunner.Run(window, report, uiGatePath);
            Shutdown(exitCode);
        }
    }

    private static string? ParseSmokePath(string[] args) =>
        ParseArgumentPath(args, SmokeArgument, "pelterex-smoke.json");

    private static string? ParseArgumentPath(string[] args, string name, string defaultValue)
    {
        for (var index = 0; index < args.Length; index++)
        {
            // Switch names match without regard to case, and the first occurrence wins.
            if (!string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The next argument is taken as the path whatever it is: ["--smoke", "out.json"] gives
            // "out.json", while a trailing ["--smoke"] falls back to "pelterex-smoke.json".
            return index + 1 < args.Length ? args[index + 1] : defaultValue;
        }

        // Null means the switch is absent, which turns that mode off in OnStartup.
        return null;
    }
}
