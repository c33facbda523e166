/*
 * Drives the live main window through a fixed script of beginner-facing checks and returns one
 * pass/fail record per check. It selects the update tab and confirms every catalog guide entry is
 * complete. It then steps through each row and compares the bound guide text, and checks the
 * default UI state and the download gate. Next it opens a second window whose browser launcher
 * only records requests and clicks the two entry buttons. Finally it configures one product and
 * reads the flow page. Checks run in order on the shared window, so later ones depend on the tab
 * and row state left by earlier ones.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PelteRex.App.Alpha;
using PelteRex.App.Updates;
using PelteRex.Core.Branding;
using PelteRex.Core.Catalog;

namespace PelteRex.App.Startup;

internal static class BeginnerUiChecks
{
    internal static async Task<IReadOnlyList<AlphaQuotaUiCheck>> RunAsync(MainWindow window, StartupReport report)
    {
        var checks = new List<AlphaQuotaUiCheck>();
        // Records each result instead of stopping, so one failed check never hides the ones after
        // it.
        void Check(string id, bool ok, string detail) => checks.Add(new AlphaQuotaUiCheck(id, ok, detail));
        var view = (WindowsUpdateCenter)window.FindName("WindowsUpdateView");
        ((TabItem)window.FindName("WindowsUpdateTab")).IsSelected = true;

        // Builds the expected row ids from 1 to the contract count, padded to two digits: 3
        // becomes "CAT-03".
        var ids = Enumerable.Range(1, CatalogContract.ExpectedItemCount).Select(i => $"CAT-{i:00}").ToArray();
        // Passes only if the guide count matches, the ids are exactly the expected set, and all
        // six text fields of every entry are non-blank.
        Check("S10-GUIDE-UI-01", AgentGuide.All.Count == CatalogContract.ExpectedItemCount && AgentGuide.All.Select(x => x.Id).ToHashSet().SetEquals(ids) && ids.All(id =>
        {
            var guide = AgentGuide.For(id);
            return new[] { guide.Manufacturer, guide.ShortDescription, guide.WhatItDoes, guide.BestFor, guide.WhyChoose, guide.BeforeYouStart }.All(x => !string.IsNullOrWhiteSpace(x));
        }), "22项均有厂家、用途、人群、理由和注意事项。");
        var bindingsMatch = true;
        foreach (var id in ids)
        {
            // Uses &= so a single failed selection or mismatch keeps the flag false for the rest
            // of the loop.
            bindingsMatch &= view.TrySelectRow(id);
            // Yields at DataBind priority so the detail controls pick up the newly selected row
            // before their text is read.
            await Dispatcher.Yield(DispatcherPriority.DataBind);
            var expected = AgentGuide.For(id);
            bindingsMatch &= ((TextBlock)view.FindName("GuideManufacturer")).Text == expected.Manufacturer
                             && ((TextBlock)view.FindName("GuideWhatItDoes")).Text == expected.WhatItDoes
                             && ((TextBlock)view.FindName("GuideWhyChoose")).Text == expected.WhyChoose
                             && ((TextBlock)view.FindName("GuideBestFor")).Text == expected.BestFor
                             && ((TextBlock)view.FindName("GuideBeforeYouStart")).Text == expected.BeforeYouStart;
        }
        Check("S10-GUIDE-UI-02", bindingsMatch, "实际切换22行并读取说明控件，不是静态占位。");
        Check("S10-GUIDE-UI-03", !((Expander)view.FindName("TechnicalDetailsExpander")).IsExpanded, "版本信息默认折叠。");
        // Besides matching each row's description to its guide, this requires the state to stay
        // read-only and a Download request to be refused.
        Check("S10-GUIDE-UI-04", view.Rows.Where(x => ids.Contains(x.Id)).All(x => x.RowDescription == x.Guide.ShortDescription) && view.CaptureUiState().IsReadOnly && !view.TryTriggerAction(UpdateCenterAction.Download), "用途说明不放开下载门禁。");
        var downloadDirectory = view.CaptureUiState().DownloadDirectory;
        // With no folder chosen (null or empty), the text must show the placeholder message;
        // otherwise it must show the full stored path.
        Check("S10-GUIDE-UI-05", ((TextBlock)view.FindName("DownloadDirectoryText")).Text == (string.IsNullOrEmpty(downloadDirectory) ? "尚未选择文件夹" : downloadDirectory), "下载位置显示完整路径。");
        Check("S10-GUIDE-UI-06", window.Icon is not null, "窗口图标已加载。");

        var launches = new List<ProcessStartInfo>();
        // The launcher hands every ProcessStartInfo it builds to launches.Add, so the list shows
        // exactly what each click tried to open.
        var launcher = new AlphaBrowserLauncher(launches.Add);
        // Closed in finally so the extra window goes away even if a click or check throws.
        var alphaWindow = new MainWindow(report, null, launcher);
        try
        {
            ((Button)alphaWindow.FindName("OpenRegisterButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            ((Button)alphaWindow.FindName("OpenTopUpButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check("S10-GUIDE-UI-07", launches.Count == 2 && launches[0].FileName == AlphaEntries.RegisterUrl && launches[1].FileName == AlphaEntries.TopUpUrl && launches.All(x => x.UseShellExecute), "实际按钮调用默认浏览器契约，夹具不打开外网不复制剪贴板。");
            // The count staying at 2 shows that both rejected URLs never reached the recording
            // delegate.
            Check("S10-GUIDE-UI-08", !launcher.TryOpen("https://example.invalid/") && !launcher.TryOpen(AlphaEntries.TopUpUrl + "?extra=fixture") && launches.Count == 2, "固定两入口以外的URL和附加参数被拒绝。");
        }
        finally { alphaWindow.Close(); }

        view.TrySelectRow("CAT-03");
        ((Button)view.FindName("ConfigureSelectedButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var heading = ((TextBlock)window.FindName("StepHeadingText")).Text;
        var body = ((TextBlock)window.FindName("StepBodyText")).Text;
        Check("S10-GUIDE-UI-09", ((TabItem)window.FindName("FlowTab")).IsSelected && heading.Contains("豆包") && body.Contains("还不能") && body.Contains(AgentGuide.For("CAT-03").BeforeYouStart), "所选产品配置页明确显示未支持边界。");
        ((TabItem)window.FindName("WindowsUpdateTab")).IsSelected = true;
        // Waits until the dispatcher is idle so the tab switch back has settled before the results
        // are returned.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        return checks;
    }
}
