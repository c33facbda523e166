/*
 * Checks the main window's control gating and writes the result as an indented JSON evidence file,
 * returning 0 when no defects were found and 1 otherwise. Run hashes every file under the report's
 * root, reads the control state, fires the window's mock entry points, reads the state again and
 * hashes the root a second time. UiGateEvidence.Compare turns the two hash maps into created,
 * changed and deleted lists. Defects are raised only when the first capture shows actions
 * disabled, which is the read-only case.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelteRex.App.Startup;

/// <summary>
/// Lowercase positional names become lowercase property names under the default JsonSerializer
/// settings.
/// </summary>
internal sealed record WindowsMirrorFallbackCheck(string id, bool passed, string detail);

/// <summary>One result of the app's own UI check suites; the same shape as WindowsMirrorFallbackCheck, so both serialize alike.</summary>
public sealed record AlphaQuotaUiCheck(string id, bool passed, string detail);

/// <summary>控件门禁检查：读取真实控件状态并触发受控处理器，比对安装根目录前后的文件哈希，把结果写成 JSON 证据；不做物理点击，也不做视觉验收。</summary>
public static class UiGateRunner
{
    /// <summary>
    /// Written verbatim as the scope field of every evidence file.
    /// </summary>
    public const string Scope = "WPF_CONTROL_GATE_AND_ROUTE_CHECK_NOT_PHYSICAL_CLICK_NOT_VISUAL_ACCEPTANCE";

    public static int Run(MainWindow window, StartupReport report, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        string root = report.RootPath;

        // The before snapshot must come before both captures and the mock handlers, and the after
        // snapshot must follow them, or file writes made by the handlers would go unseen.
        Dictionary<string, string> before = Snapshot(root);
        UiGateReport designRun = window.CaptureUiGateReport();
        window.ExerciseMockEntryPoints();
        UiGateReport mockRun = window.CaptureUiGateReport();
        Dictionary<string, string> after = Snapshot(root);
        var delta = UiGateEvidence.Compare(before, after);
        var created = delta.Created;
        var changed = delta.Changed;
        var deleted = delta.Deleted;
        List<string> defects = new();
        // With actions enabled, file changes are still listed in the evidence but never count as
        // defects.
        if (!designRun.ActionsEnabled)
        {
            if (designRun.AdvanceEnabled) { defects.Add("只读模式下推进按钮仍为可用。"); }
            // Flagged only when the advance control is visible and its heading contains the flow
            // title, compared ordinally.
            if (designRun.AdvanceVisible && designRun.FlowHeading.Length > 0 &&
                designRun.FlowHeading.Contains("下载与配置助手", StringComparison.Ordinal))
            {
                defects.Add("只读模式下仍显示可推进的新手流程首页。");
            }

            if (designRun.MockPanelVisible) { defects.Add("只读模式下离线 Mock 区块仍然可见。"); }
            if (designRun.MockInitEnabled || designRun.MockApplyEnabled) { defects.Add("只读模式下离线 Mock 按钮仍为可用。"); }
            if (created.Length > 0) { defects.Add("只读模式下新建了文件：" + string.Join("、", created)); }
            if (changed.Length > 0) { defects.Add("只读模式下改写了文件：" + string.Join("、", changed)); }
            if (deleted.Length > 0) { defects.Add("只读模式下删除了文件：" + string.Join("、", deleted)); }
        }

        var evidence = new
        {
            scope = Scope,
            run_id = Environment.GetEnvironmentVariable("PELTEREX_VERIFY_RUN_ID") ?? string.Empty,
            method = "真实控件状态读取 + RaiseEvent 触发真实处理器（未做物理点击、未做视觉验收）",
            installed_root = root,
            catalog_path = Environment.GetEnvironmentVariable("PELTEREX_CATALOG_PATH") ?? string.Empty,
            design_mode = designRun.DesignMode,
            catalog_ready = designRun.CatalogReady,
            actions_enabled = designRun.ActionsEnabled,
            failure_reason = designRun.FailureReason,
            control_snapshot = new
            {
                advance_enabled = designRun.AdvanceEnabled,
                advance_visible = designRun.AdvanceVisible,
                mock_panel_visible = designRun.MockPanelVisible,
                mock_init_enabled = designRun.MockInitEnabled,
                mock_apply_enabled = designRun.MockApplyEnabled,
                flow_heading = designRun.FlowHeading,
                catalog_rows = designRun.CatalogRows
            },
            observation_after_controlled_handler = new
            {
                flow_heading = mockRun.FlowHeading,
                mock_init_enabled = mockRun.MockInitEnabled,
                mock_panel_visible = mockRun.MockPanelVisible
            },
            created_files = created,
            changed_files = changed,
            deleted_files = deleted,
            defects,
            result = defects.Count == 0 ? "PASS_UI_GATE" : "FAIL_UI_GATE",
            limitations = new[]
            {
                "这是控件绑定与事件路由的只读检查，不是物理点击，也不是视觉验收。",
                "不代表产品验收用例已运行；72 条 AT 与 12 个真实阶段仍为 NOT_RUN。"
            }
        };
        // GetFullPath lets a bare relative file name still yield a parent folder; CreateDirectory
        // does nothing if that folder already exists.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(directory))
        {
            _ = Directory.CreateDirectory(directory);
        }

        // Any existing evidence file at this path is overwritten.
        File.WriteAllText(outputPath, JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }));
        return defects.Count == 0 ? 0 : 1;
    }

    private static Dictionary<string, string> Snapshot(string root)
    {
        // Keys are case-insensitive so the same path compares equal across snapshots regardless of
        // letter case.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing root yields an empty map rather than an exception.
        if (!Directory.Exists(root)) { return result; }
        foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(path);
            // Files that carry a reparse point, such as symbolic links, are not hashed.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) { continue; }
            // The whole file is read into memory, and its 32-byte SHA-256 becomes 64 lowercase hex
            // characters.
            result[path] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        }
        return result;
    }
}
