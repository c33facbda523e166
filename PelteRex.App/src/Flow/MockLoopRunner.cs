/*
 * Drives MockLoopPanel through a fixed sequence: ready, select target, import a fake key, preview,
 * apply, restore and cancel. It hashes and reads the config at each stage to check three things:
 * the key appears after apply, the key is gone after restore with the hash back at its baseline,
 * and plaintext never appears in the preview. The state returned by each call is recorded as a
 * step. The evidence is written as indented JSON, and the method returns 0 only when every check
 * holds.
 */
using System.Text;
using System.Text.Json;
using PelteRex.Core.Config;
using PelteRex.Core.Flow;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;
using PelteRex.Fixtures;

namespace PelteRex.App.Flow;

/// <summary>
/// 离线 Mock 闭环证据生成器。
///
/// 目的是用记录的观测自动走完 UI 会调用的确认流转，并把每一步的原始状态写成可审计的 JSON，
/// 从而让"离线 Mock 闭环"有一份可直接核对的产物。
///
/// 边界（写在产物里，不能被理解为产品验收）：
/// - 这是 Mock 模式：使用可丢弃的目录 + 假 Key + 夹具适配器。
/// - 不连接真实 Agent、不碰真实凭据、不写也不读任何真实介质。
/// - 产品 72 条 AT 验收用例与 12 个真实集成阶段保持 NOT_RUN，本产物只证明"离线状态机与事务引擎能把
///   一次假 Key 写入-回滚-取消走完"。
/// </summary>
public static class MockLoopRunner
{
    /// <summary>写入产物的真实范围声明，任何引用本产物的 YES 结论都必须带上它。</summary>
    public const string Scope = "OFFLINE_MOCK_LOOP_UI_TO_TRANSACTION_NOT_REAL_PRODUCT_ACCEPTANCE";

    /// <summary>生成一次性假 Key，不对应任何模型供应商。</summary>
    public static string BuildFakeKey() =>
        "fixture-" + Guid.NewGuid().ToString("N")[..10] + "-NOT-A-REAL-KEY";

    /// <summary>
    /// 运行固定的离线 Mock 闭环并写入证据文件。
    /// 返回 0 表示每一步状态转移都按预期落点，非 0 表示有步骤没走通，写错一个就不能算闭环。
    /// </summary>
    public static int Run(string outputPath)
    {
        // A null, empty or whitespace path throws before any panel call runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var panel = new MockLoopPanel(PelteRexPaths.Resolve());
        var steps = new List<StepEvidence>();

        var initialNote = panel.EnsureReady();
        var initialState = panel.State;
        // The key is "fixture-", then the first 10 of the GUID's 32 hex digits, then
        // "-NOT-A-REAL-KEY", which gives 33 characters in all.
        var fakeKey = BuildFakeKey();

        var selected = panel.SelectTarget();

        var keyStep = panel.ImportKey(fakeKey, userConfirmed: true);

        var preview = panel.Preview();
        // This hash is taken after preview and before apply. It is the baseline that the restore
        // hash must match.
        var beforeSha = panel.ConfigSha256();
        var previewLines = DescribePreview(preview.Preview);
        // This is an ordinal substring search over the joined preview text, so only the exact
        // plaintext key counts. A masked form does not.
        bool previewShowsPlaintext = previewLines.Contains(fakeKey, StringComparison.Ordinal);

        var applied = panel.Apply(userConfirmed: true);
        var afterApplySha = panel.ConfigSha256();
        bool keyWritten = panel.ReadConfig().Contains(fakeKey, StringComparison.Ordinal);

        var restored = panel.Restore(userConfirmed: true);
        var afterRestoreSha = panel.ConfigSha256();
        var restoredContent = panel.ReadConfig();

        var cancelled = panel.Cancel();

        steps.Add(StepEvidence.From("init", initialState, initialNote));
        steps.Add(StepEvidence.From("selectTarget", selected, panel.TargetRoot));
        steps.Add(StepEvidence.From("importKey", keyStep, "已按掩码读入假 Key，明文不记录。"));
        steps.Add(StepEvidence.From("preview", preview, previewLines));
        steps.Add(StepEvidence.From("apply", applied, "写入由事务引擎执行；不代表 Agent 已加载。"));
        steps.Add(StepEvidence.From("restore", restored, "恢复到写入前基线。"));
        steps.Add(StepEvidence.From("cancel", cancelled, "取消不写入任何字节。"));

        // Hex digests are compared ignoring case. The key must also be absent from the restored
        // text, so a matching hash alone is not enough.
        bool rolledBack = string.Equals(afterRestoreSha, beforeSha, StringComparison.OrdinalIgnoreCase)
                          && !restoredContent.Contains(fakeKey, StringComparison.Ordinal);

        // A null LastOutcome yields null, which never equals "ConfigWritten", so the whole check
        // fails.
        bool ok =
            applied.Step == WizardStep.Applied && applied.LastOutcome?.ToString() == "ConfigWritten"
            && restored.Step == WizardStep.Restored
            && keyWritten
            && rolledBack
            && !previewShowsPlaintext; // 预览不得出现明文。

        // Runner is an empty string when the environment variable is unset.
        var evidence = new
        {
            Scope = Scope,
            Runner = Environment.GetEnvironmentVariable("PELTEREX_VERIFY_RUN_ID") ?? string.Empty,
            AcceptanceIdsExercised = "MockLoopPanel 方法（与按钮处理函数调用同一批方法；未做 WPF 点击自动化）",
            ModeKey = "离线 Mock 模式：仅可丢弃目录 + 假 Key + 夹具适配器；不接触真实 Agent、真实凭据或真实介质。",
            TargetRoot = panel.TargetRoot,
            ConfigPath = panel.ConfigPath,
            TargetIsDroppable = true,
            ConfigSha256Before = beforeSha,
            ConfigSha256AfterApply = afterApplySha,
            ConfigSha256AfterRestore = afterRestoreSha,
            KeyWasWrittenOnApply = keyWritten,
            KeyPresentAfterRestore = restoredContent.Contains(fakeKey, StringComparison.Ordinal),
            RollbackRestoredBeforeBytes = rolledBack,
            PreviewShowsPlaintext = previewShowsPlaintext,
            Steps = steps,
            Verdict = ok ? "PASS_OFFLINE_MOCK_LOOP" : "FAIL_OFFLINE_MOCK_LOOP",
            Limitations = new[]
            {
                "这是离线 Mock 闭环证据，不是真实 Agent、真实凭据或真实介质的验证。",
                "产品 72 条 AT 验收用例与 12 个真实阶段保持 NOT_RUN。",
                "写入目标位于本机可丢弃目录，使用夹具权限守卫，不代表真实 ACL 结论。",
            },
        };

        // GetFullPath resolves a relative path against the current directory. For a root path the
        // directory is null, so no directory is created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true });
        // UTF8Encoding(false) writes the JSON without a byte-order mark.
        File.WriteAllText(outputPath, json, new UTF8Encoding(false));

        // The file is written whether or not the checks pass. Only the return code and the Verdict
        // show failure.
        return ok ? 0 : 1;
    }

    /// <summary>
    /// A null preview gives an empty string, so the plaintext check at the preview step reads
    /// false.
    /// </summary>
    private static string DescribePreview(ConfigPreview? preview)
    {
        if (preview is null)
        {
            return string.Empty;
        }
        var lines = new List<string> { preview.ChineseSummary };
        // 走与界面相同的属性，保证证据与界面展示同一条数据源。
        lines.Add(preview.PlaintextDisclosureText ?? string.Empty);
        lines.AddRange(preview.Warnings);
        // A secret change gets a marker prefix and shows only masked before and after values, for
        // example "（秘密）path：a → b".
        lines.AddRange(preview.Changes.Select(change =>
            $"{(change.IsSecret ? "（秘密）" : string.Empty)}{change.FieldPath}：{change.BeforeMasked} → {change.AfterMasked}"));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// 单步证据记录。
    /// </summary>
    private sealed record StepEvidence(
        string Step,
        string Heading,
        string Body,
        string StepState,
        string[] BlockedReasons,
        string? TransactionId,
        string? Outcome,
        string Note)
    {
        /// <summary>
        /// A null LastOutcome becomes a null Outcome. The step state is stored by its enum name.
        /// </summary>
        public static StepEvidence From(string step, WizardState state, string note) => new(
            Step: step,
            Heading: state.Heading,
            Body: state.Body,
            StepState: state.Step.ToString(),
            BlockedReasons: state.BlockedReasons.ToArray(),
            TransactionId: state.TransactionId,
            Outcome: state.LastOutcome?.ToString(),
            Note: note);
    }
}
