/*
 * Turns failures and recovery states into user-facing Chinese text. It also lists feature labels
 * that must not be offered and checks the alpha-entry checklist. For picks a fixed title, body and
 * next steps for each FailureReason and appends the raw detail to the body; AsText flattens that
 * into one block. RecoveryGuidance.Lines starts with the decision's message, then any transaction
 * summaries, then mode-specific lines, then a closing line. The only shared state is the static
 * label array.
 */
using PelteRex.Core.Media;

namespace PelteRex.Core.Flow;

/// <summary>A plain-language explanation for one failure reason.</summary>
public sealed record FailureExplanation(
    FailureReason Reason,
    string Title,
    string Body,
    IReadOnlyList<string> NextSteps)
{
    /// <summary>
    /// Puts Title first, then Body, then the steps numbered from 1. For example, three steps give
    /// five lines joined by "\n" with no trailing newline. An empty NextSteps list yields just the
    /// title and body lines.
    /// </summary>
    public string AsText()
    {
        var lines = new List<string> { Title, Body };
        lines.AddRange(NextSteps.Select((step, index) => $"{index + 1}. {step}"));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Each branch appends detail verbatim to a fixed body. An empty detail leaves the body ending
    /// at its "original message" label. The returned record keeps the caller's reason, even in the
    /// fallback branch.
    /// </summary>
    public static FailureExplanation For(FailureReason reason, string detail)
    {
        // Rejected up front because C# string concatenation treats null as empty, which would
        // silently drop the detail instead of failing.
        ArgumentNullException.ThrowIfNull(detail);
        // Every arm supplies exactly three steps. The discard arm catches any value not listed,
        // including out-of-range enum casts, and gives a generic "not completed" explanation.
        return reason switch
        {
            FailureReason.Network => new FailureExplanation(
                reason,
                "网络没能连上",
                "下载或访问官方入口时网络中断。原始信息：" + detail,
                new[]
                {
                    "检查是否已连上互联网（不需要 VPN，也不要修改系统代理）。",
                    "稍后重试一次。",
                    "仍然失败时选择「官方入口使用」，从浏览器打开官网。"
                }),
            FailureReason.PackageIdentity => new FailureExplanation(
                reason,
                "下载的文件和官方发行物不一致",
                "文件字节身份或来源信任没有通过核对，已放弃使用。原始信息：" + detail,
                new[]
                {
                    "删除已下载的文件后重新下载。",
                    "确认下载来源是官方渠道，不要使用第三方镜像。",
                    "不要绕过校验，也不要关闭安全防护。"
                }),
            FailureReason.Permission => new FailureExplanation(
                reason,
                "没有权限写入目标配置",
                "目标文件当前用户不可写，或权限过宽不允许写秘密。原始信息：" + detail,
                new[]
                {
                    "关闭占用该文件的目标程序后重试。",
                    "在预览页确认原生安全 ACL 修复后再写入。",
                    "不要用管理员权限强行覆盖其他用户的文件。"
                }),
            FailureReason.Version => new FailureExplanation(
                reason,
                "目标版本与适配器不匹配",
                "该目标 Agent 的版本/架构还没有通过适配验证。原始信息：" + detail,
                new[]
                {
                    "按官方入口升级或安装受测版本。",
                    "在目录里查看该条目的证据状态与未验证项。",
                    "未验证的组合不做自动写入。"
                }),
            FailureReason.ConfigConflict => new FailureExplanation(
                reason,
                "配置在你确认之后被改动",
                "预览之后目标文件出现了外部新内容，已停止写入以免覆盖。原始信息：" + detail,
                new[]
                {
                    "重新预览一次，查看差异后再决定是否应用。",
                    "保留外部改动，不要强制覆盖。",
                    "需要时先手工备份你的自定义内容。"
                }),
            FailureReason.ServiceAuthOrQuota => new FailureExplanation(
                reason,
                "服务鉴权或额度问题",
                "目标 Agent 使用所选服务时被拒绝。原始信息：" + detail,
                new[]
                {
                    "在服务商官网核对 Key 是否有效、额度是否用尽。",
                    "必要时在服务商官方流程中更换或撤销 Key。",
                    "PelteRex 不做代扣、不托管余额。"
                }),
            FailureReason.MediaIdentity => new FailureExplanation(
                reason,
                "无法确认原授权 U 盘",
                "未检测到原销售/授权 U 盘，或标识缺失、冲突、异常桥接。原始信息：" + detail,
                new[]
                {
                    "插入随产品交付的原授权 U 盘。",
                    "售后由商家直接发送新的 U 盘，不需要自行迁移授权。",
                    "电脑上已经配置好的其他 Agent 不受影响，可以照常独立使用。"
                }),
            FailureReason.Recovery => new FailureExplanation(
                reason,
                "有一次配置写入没有完成",
                "存在未完成事务，需要先恢复或经明确选择关闭。原始信息：" + detail,
                new[]
                {
                    "插入原授权 U 盘后重新打开 PelteRex，按提示完成恢复。",
                    "在弄清后果之前不要删除恢复材料。",
                    "已提交的其他 Agent 配置不受影响。"
                }),
            _ => new FailureExplanation(
                reason,
                "操作没有完成",
                "出现未归类的问题。原始信息：" + detail,
                new[]
                {
                    "重试一次。",
                    "导出脱敏诊断后交给售后查看。",
                    "在问题确认前不要手工改动目标 Agent 的配置。"
                })
        };
    }
}

/// <summary>Provides the recovery entry the interface must always show.</summary>
public static class RecoveryGuidance
{
    /// <summary>
    /// The lines shown on the recovery entry, independent of the current page.
    /// </summary>
    public static IReadOnlyList<string> Lines(
        RecoveryDecision decision,
        IReadOnlyList<string>? openTransactionSummaries = null)
    {
        // Only the decision is required; summaries may be null.
        ArgumentNullException.ThrowIfNull(decision);
        var lines = new List<string> { decision.ChineseMessage };
        // A null or empty summaries list adds nothing. A non-empty one keeps its order and sits
        // between the decision message and the mode lines.
        if (openTransactionSummaries is { Count: > 0 })
        {
            lines.AddRange(openTransactionSummaries);
        }
        // Any mode other than the four named ones falls to default, which refuses every recovery
        // that writes.
        switch (decision.Mode)
        {
            case RecoveryMode.NoOpenTransaction:
                lines.Add("当前没有未完成的配置写入。");
                break;
            // Only this mode offers both restoring and abandoning. Abandoning needs explicit
            // consent because abandoned transactions can no longer be recovered.
            case RecoveryMode.WritableRecovery:
                lines.Add("可以选择「恢复到写入前的状态」；PelteRex 会逐文件核对备份与当前内容后再写入。");
                lines.Add("不会恢复应用新的配置值；已提交（COMMITTED）的目标配置不会被修改。");
                lines.Add("也可以选择「安全放弃」，但必须明确同意后果：放弃后这些事务不再能恢复。");
                break;
            // Same rule about committed configs as the writable mode, but with no abandon option:
            // only verified rollback of this session's transactions.
            case RecoveryMode.RollbackOnlyLiveSession:
                lines.Add("本次会话此前已确认原授权盘：只允许对该会话已接管的同一台电脑当前用户事务做已验证回滚。");
                lines.Add("不会恢复应用新的配置值；已提交（COMMITTED）的目标配置不会被修改。");
                break;
            // This mode only inspects; it neither closes transactions nor deletes recovery
            // material.
            case RecoveryMode.ReadOnlyRecoveryRequired:
                lines.Add("重启后身份没有确认：PelteRex 现在只做只读检查，不会关闭事务、不会删除恢复材料。");
                lines.Add("请插入原授权 U 盘（或商家交付的替换盘）后重新打开 PelteRex。");
                break;
            default:
                lines.Add("当前介质是复制件或异介质映像：不能作为恢复解锁材料，所有有写入的恢复都被拒绝。");
                lines.Add("请使用原销售/授权 U 盘；售后由商家直接发送新的 U 盘。");
                break;
        }
        // Added in every mode, so the result has at least three lines: message, one mode line, and
        // this closing line.
        lines.Add("恢复材料保留在本机当前用户的私有目录，不在 U 盘、仓库或公开诊断里。");
        return lines;
    }
}

/// <summary>User-visible feature taxonomy the UI checklist must never offer.</summary>
public static class ForbiddenCapabilities
{
    /// <summary>
    /// Display labels only. The alpha-entry check below uses Branding's keyword list, not this
    /// array.
    /// </summary>
    public static readonly string[] All =
    {
        "转发网关", // forwarding gateway
        "反向代理", // reverse proxy
        "系统代理设置", // system proxy setup
        "VPN", // VPN
        "协议转换", // protocol conversion
        "钱包", // wallet
        "余额管理", // balance management
        "聊天平台", // chat platforms
        "账号共享", // account sharing
        "浏览器凭据读取", // browser credential reading
        "独立 Key 收藏库" // standalone key collection library
    };

    /// <summary>The mainstream checklist holds exactly two alpha entries and no login entry.</summary>
    public static bool AlphaEntriesAreExactlyTwoWithoutLogin(IReadOnlyList<Branding.AlphaEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Both conditions must hold, and the title match ignores case. For example, three entries
        // fail whatever their titles. Two entries also fail if either title contains a forbidden
        // keyword in any casing.
        return entries.Count == 2
            && entries.All(entry => !Branding.AlphaEntries.ForbiddenEntryKeywords
                .Any(keyword => entry.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase)));
    }
}
