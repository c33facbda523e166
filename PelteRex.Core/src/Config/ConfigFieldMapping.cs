namespace PelteRex.Core.Config;

/// <summary>一条"源槽位（provisioning.json 字段 / secret名）→ 目标字段（原生配置 JsonPath）"。</summary>
public sealed record ConfigFieldMapping(
    string TargetField,
    string SourceSlot,
    MappingValueKind ValueKind,
    bool Required,
    string MappingRule)
{
    /// <summary>是否为秘密槽位（true 时只允许写入掩码文件，绝不进审计/前端）。</summary>
    public bool IsSecret => ValueKind == MappingValueKind.Secret;
}

/// <summary>
/// 适配器声明的"映射集"：把 provisioning.json 槽位稳定映射到目标产品原生字段。
/// </summary>
public sealed record ConfigFieldMappingSet(
    string AdapterId,
    string ProductId,
    IReadOnlyList<ConfigFieldMapping> Mappings);
