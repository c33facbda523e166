/*
 * Builds a plain-text authorization request for running the staged validation for real. It writes
 * a header, then one block per stage definition with its status, required authorization, fixture,
 * budget and risk, and ends with fixed release and failure rules. Product path details, per-stage
 * prerequisites and evidence are included only when the plan has a bound path. The timestamp uses
 * local time, so each call gives different text.
 */
namespace PelteRex.Core.Release;

using System.Text;

public static class AuthorizationRequestBuilder
{
    public static string Build(StagedValidationPlan plan, string requestedBy)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(requestedBy);

        var builder = new StringBuilder();
        builder.AppendLine("PelteRex v0.5 真实环境分阶段验证授权请求");
        builder.AppendLine($"申请人：{requestedBy}");
        builder.AppendLine($"生成时间：{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        if (plan.Path is not null)
        {
            builder.AppendLine($"产品路径：{plan.Path.Binding}；模式 {plan.Path.Mode}；绑定证据 {plan.Path.BindingEvidenceReference}（{plan.Path.BindingEvidenceKind}）");
        }

        builder.AppendLine();
        // The wording that says all 12 stages are not run appears only when there is no path and
        // exactly 12 stages are not run; otherwise the actual count is shown.
        builder.AppendLine(plan.Path is null && plan.NotRunCount == 12
            ? "当前状态：以下 12 个阶段全部为「未运行」。本请求不包含任何已经执行的真实测试。"
            : $"当前状态：必要阶段未运行 {plan.NotRunCount} 项；各阶段状态以以下记录为准。");
        builder.AppendLine("说明：未获单独授权前，不访问 Alpha、不使用真实 Key、不下载或安装真实 Agent、不进行真实 U 盘/境内网络/UAC/模型请求测试，也不修改系统代理或实现 VPN/网关。");
        builder.AppendLine();
        // Follows the order of the definitions list and looks up each stage's record through the
        // plan indexer.
        foreach (var definition in StagedValidationPlan.Definitions)
        {
            var record = plan[definition.Stage];
            // The number is the enum value, padded to two digits, e.g. 3 becomes 03.
            builder.AppendLine($"{(int)definition.Stage:D2}. {definition.Title} —— 状态：{record.OutcomeText}");
            builder.AppendLine($"    所需授权：{definition.Requires}");
            builder.AppendLine($"    测试夹具：{definition.FixtureSpec}");
            builder.AppendLine($"    预算边界：{definition.BudgetNote}");
            builder.AppendLine($"    主要风险：{definition.RiskNote}");
            if (plan.Path is not null)
            {
                builder.AppendLine($"    依赖：{string.Join("、", plan.Prerequisites(definition.Stage).Select(stage => StagedValidationPlan.Describe(stage).Title))}");
                builder.AppendLine($"    结果证据：{record.EvidenceReference}；适用性/结果说明：{record.Note}");
            }

            builder.AppendLine();
        }

        builder.AppendLine("放行条件：每个阶段都必须留下时间、网络环境、版本与真实请求证据；前置阶段未通过时不得开始后续阶段。");
        builder.AppendLine("失败处理：如实保留各阶段失败结果，不擅自切换服务或收费方式，不用夹具结果替代真实结果。");
        return builder.ToString();
    }
}
