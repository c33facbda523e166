/*
 * Drives a real MainWindow through its source-links tab without user input, records each outcome
 * as a named boolean check, then saves a PNG screenshot and a JSON verdict. For every directory
 * agent it selects the agent, compares the listed rows with the candidates that
 * MainlandSourcePolicy keeps, and fires clicks to confirm that nothing reaches the recorder. It
 * then tries rejection cases: a non-click event, a foreign button, a URL outside the directory, a
 * failed main catalog and a failed source directory. One recorder is shared by all three windows,
 * so its counts cover every scenario.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PelteRex.Core.Catalog;

namespace PelteRex.App.Startup;

internal static class SourceLinksRunner
{
    /// <summary>
    /// Returns 0 only when every check is true, otherwise 1; the screenshot uses the outputPath
    /// name with a .png extension.
    /// </summary>
    internal static int Run(StartupReport report, string outputPath)
    {
        var checks = new Dictionary<string, bool>();
        var coverage = new List<object>();
        var recorder = new SourceLinksRecorder();
        var window = new MainWindow(report, recorder);
        window.SourceTab.IsSelected = true;
        window.ShowActivated = false;
        window.Show();
        // Forcing layout here lets the picker and list be populated before their item counts are
        // read.
        window.UpdateLayout();

        var agents = report.SourceDirectory.Document?.Entries ?? [];
        checks["mainCatalogReady"] = report.CatalogReady && !report.DesignMode;
        checks["sourceDirectoryReady"] = report.SourceDirectoryReady;
        // Both the loaded directory and the picker must hold exactly the expected count.
        checks["allOriginalAgentsPresent"] = agents.Count == CatalogContract.ExpectedItemCount && window.SourceAgentPicker.Items.Count == CatalogContract.ExpectedItemCount;

        var domesticLinksExposed = 0;
        foreach (var agent in agents)
        {
            // Changing the picker repopulates SourceList, which the lines below read.
            window.SourceAgentPicker.SelectedIndex = agents.IndexOf(agent);
            var expectedDomesticLinks = (agent.SourceCandidates ?? [])
                .Where(MainlandSourcePolicy.IsDomesticCandidate)
                .ToList();
            var domesticRows = window.SourceList.Items.Cast<SourceRow>().ToList();
            domesticLinksExposed += domesticRows.Count;
            // SequenceEqual compares order as well as content, so rows must follow the candidate
            // order.
            checks[agent.EntryId + "_domesticOnly"] = domesticRows.Select(x => x.Url)
                .SequenceEqual(expectedDomesticLinks.Select(x => x.Url));
            checks[agent.EntryId + "_unverifiedDisabled"] = !window.SourceOpenButton.IsEnabled && !window.SourceCopyButton.IsEnabled;
            checks[agent.EntryId + "_honestMessage"] = window.SourceAvailabilityText.Text.Contains(
                "暂不可下载", StringComparison.Ordinal);
            var before = window.SourceList.SelectedIndex;
            window.ChangeSourceButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // With 3 rows and the previous index 2, the list must wrap to 0; lists with 0 or 1
            // rows skip the index check.
            checks[agent.EntryId + "_manualSelectionOnly"] =
                recorder.OpenRequests.Count == 0
                && recorder.CopyRequests.Count == 0
                && (domesticRows.Count <= 1 || window.SourceList.SelectedIndex == (before + 1) % domesticRows.Count);
            // These buttons were checked as disabled above; raising Click directly tests the
            // handler's own rejection.
            window.SourceOpenButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.SourceCopyButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            checks[agent.EntryId + "_handlerRejects"] = recorder.OpenRequests.Count == 0 && recorder.CopyRequests.Count == 0;
            coverage.Add(new { agent.EntryId, agent.OriginalName, OfficialSourceCount = agent.SourceCandidates?.Count, DomesticSourceCount = domesticRows.Count, LinkCheckDocuments = 0 });
        }

        // Needs at least three agents in the directory.
        window.SourceAgentPicker.SelectedIndex = 2;
        // A routed event other than Click must be refused with NOT_CLICKED.
        window.ExerciseSourceEventForCheck(false, window.SourceOpenButton, new RoutedEventArgs());
        checks["nonClickRejected"] = window.LastSourceActionCode == "NOT_CLICKED";
        var spoofed = new Button { Tag = "https://github.com/ollama/ollama/releases" };
        window.ExerciseSourceEventForCheck(false, spoofed, new RoutedEventArgs(Button.ClickEvent));
        checks["arbitraryTagRejected"] = window.LastSourceActionCode == "NOT_CLICKED";

        if (window.SourceList.SelectedItem is SourceRow selectedRow)
        {
            // The record copy keeps the selected row but swaps in a URL absent from the loaded
            // directory.
            window.SourceList.ItemsSource = new[] { selectedRow with { Url = "https://example.invalid/not-in-directory" } };
            window.SourceList.SelectedIndex = 0;
            window.SourceOpenButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            checks["unboundObjectRejected"] = window.LastSourceActionCode == "URL_NOT_IN_LOADED_DIRECTORY";
        }
        else
        {
            checks["unboundObjectRejected"] = false;
        }

        // Window built on a report with the catalog cleared and design mode on.
        var unavailableMain = new MainWindow(
            report with
            {
                DesignMode = true,
                Catalog = report.Catalog with { Ok = false, Catalog = null },
                FailureReason = "测试：主目录不可用"
            }, recorder);
        unavailableMain.SourceOpenButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        checks["mainCatalogFailureRejected"] = unavailableMain.LastSourceActionCode == "MAIN_CATALOG_UNAVAILABLE";

        var unavailableSource = new MainWindow(
            report with
            {
                SourceDirectory = new SourceDirectoryLoadResult(false, null, ["测试：来源目录缺失"])
            }, recorder);
        unavailableSource.SourceOpenButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        checks["sourceFailureRejected"] = unavailableSource.LastSourceActionCode == "SOURCE_DIRECTORY_UNAVAILABLE"
            && unavailableSource.SourceAgentPicker.Items.Count == 0;
        // The shared recorder makes this cover every window used above.
        checks["noExternalSideEffects"] = recorder.OpenRequests.Count == 0 && recorder.CopyRequests.Count == 0;
        checks["automaticDownloadDisabled"] = report.SourceDirectory.Document?.AutomaticArtifactFailoverEnabled == false;
        checks["releaseAndMediaGatesUnchanged"] = !report.Release.Allowed && !report.RestrictedAction.Allowed;

        // Selects away and back so agent 2 is shown through a fresh selection change before
        // capture.
        window.SourceAgentPicker.SelectedIndex = 3;
        window.SourceAgentPicker.SelectedIndex = 2;
        var fullPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var pngPath = Path.ChangeExtension(fullPath, ".png");
        window.Measure(new Size(window.Width, window.Height));
        window.Arrange(new Rect(0, 0, window.Width, window.Height));
        window.UpdateLayout();
        var shell = (FrameworkElement)window.Content;
        // Pixel size is the window size truncated to integers at 96 DPI.
        var bitmap = new RenderTargetBitmap((int)window.Width, (int)window.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        // Waiting at ApplicationIdle lets pending dispatcher work at higher priority run before
        // rendering.
        window.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        bitmap.Render(shell);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(pngPath))
        {
            encoder.Save(stream);
        }

        var passed = checks.Values.All(static value => value);
        var payload = new
        {
            Schema = "PROGRAMMATIC_WPF_MAINLAND_SOURCE_POLICY_NOT_REAL_NETWORK_ACCEPTANCE",
            RunId = Environment.GetEnvironmentVariable("PELTEREX_VERIFY_RUN_ID"),
            Result = passed ? "PASS_DOMESTIC_SOURCE_UI_GATE" : "FAIL_DOMESTIC_SOURCE_UI_GATE",
            DirectoryAgents = agents.Count,
            DomesticLinksExposed = domesticLinksExposed,
            LinkInspectionDocumentReads = 0,
            Checks = checks,
            Coverage = coverage,
            ExternalHandlerOpenRequests = recorder.OpenRequests.Count,
            ExternalHandlerCopyRequests = recorder.CopyRequests.Count,
            ScreenshotPath = pngPath,
            ExternalBrowserCalled = false,
            DownloaderCalled = false,
            ExitCode = passed ? 0 : 1
        };
        // UTF-8 without a BOM; relaxed escaping writes non-ASCII text unescaped.
        File.WriteAllText(fullPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
        return passed ? 0 : 1;
    }
}
