namespace PelteRex.Core.Release;

/// <summary>十二个验证阶段，编号 1–12 与 StagedValidationPlan.Definitions 的顺序一致。</summary>
public enum ValidationStage
{
    RealAgentDownload = 1,
    RealAgentLaunch,
    NativeConfigWrite,
    ConfigReadBack,
    AgentLoad,
    UserEnteredKey,
    AlphaEntryCheck,
    RealModelRequest,
    UsbRemoval,
    IndependentRunAfterRemoval,
    CopyDiskAndImage,
    MainlandNoVpn,
}

/// <summary>阶段结果。默认值 NotRun：新建记录从不默认通过。</summary>
public enum StageOutcome
{
    NotRun,
    Passed,
    Failed,
    Blocked,
    NotApplicable,
}

/// <summary>产品验证模式：官方账号直接使用，或在原生配置中填入用户自己的 API Key。</summary>
public enum ProductValidationMode
{
    OfficialAccount,
    NativeApiKey,
}
