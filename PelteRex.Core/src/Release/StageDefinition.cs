namespace PelteRex.Core.Release;

/// <summary>单个验证阶段的固定夹具与预算说明。仅定义契约，不实际执行。</summary>
/// <param name = "Stage">契约阶段标识。</param>
/// <param name = "Title">审计/日志用的阶段标题。</param>
/// <param name = "Requires">阶段执行所需前置条件说明。</param>
/// <param name = "FixtureSpec">固定夹具规范。</param>
/// <param name = "BudgetNote">资源预算说明。</param>
/// <param name = "RiskNote">已知风险与隔离要求说明。</param>
public sealed record StageDefinition(
    ValidationStage Stage,
    string Title,
    string Requires,
    string FixtureSpec,
    string BudgetNote,
    string RiskNote);
