namespace PelteRex.Core.Release;

using PelteRex.Core.Status;

/// <summary>
/// 外部产物与 Agent 身份绑定：ProductId、Variant、Version、OperatingSystem、Architecture。
/// </summary>
public sealed record ProductValidationBinding(
    string ProductId, string Variant, string Version,
    string OperatingSystem, string Architecture);

/// <summary>
/// 外部产物验证路径：验证模式、目标 Agent 安装状态、渠道与绑定证据。
/// </summary>
/// <param name = "Mode">验证执行模式。</param>
/// <param name = "AgentAlreadyInstalled">目标 Agent 是否已由独立事实确认安装。</param>
/// <param name = "UsesAlpha">产物或绑定证据是否明确为 Alpha 渠道。</param>
/// <param name = "Binding">验证路径承载的产物与 Agent 身份。</param>
/// <param name = "BindingEvidenceReference">绑定证据引用，用于回传自证关联。</param>
/// <param name = "BindingEvidenceKind">绑定证据生产方式类别。</param>
public sealed record ProductValidationPath(
    ProductValidationMode Mode,
    bool AgentAlreadyInstalled = false,
    bool UsesAlpha = false,
    ProductValidationBinding Binding = null!,
    string BindingEvidenceReference = "",
    EvidenceKind BindingEvidenceKind = EvidenceKind.None);
