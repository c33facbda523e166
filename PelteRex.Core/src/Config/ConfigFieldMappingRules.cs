/*
 * Validates a field mapping set against an adapter binding and renders it as preview lines.
 * Validate collects every problem instead of stopping at the first, so an empty list means the set
 * passed, and it checks each mapping's authorization through IsAuthorizedTarget. Dotted paths form
 * a tree and are compared by ordinal prefix plus a trailing dot.
 */
namespace PelteRex.Core.Config;

/// <summary>
/// 字段映射集的纯规则（可单测）：目标字段必须 ⊆ 绑定的受控字段，绝不能写保留区。
/// </summary>
public static class ConfigFieldMappingRules
{
    /// <summary>
    /// 校验一份映射集是否合法：
    /// 1) 集合归属的适配器/产品与绑定一致；
    /// 2) 每条映射的 TargetField 都必须能被某条 OwnedFields 覆盖，且不与任何 PreservedAreas 重叠；
    /// 3) 绑定自身 OwnedFields 与 PreservedAreas 不能互相矛盾（OwnedFields 不能落在 PreservedAreas 内）。
    /// </summary>
    public static IReadOnlyList<string> Validate(ConfigFieldMappingSet set, AdapterBinding binding)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(binding);

        var problems = new List<string>();

        if (!string.Equals(set.AdapterId, binding.AdapterId, StringComparison.Ordinal))
        {
            problems.Add($"映射集适配器 {set.AdapterId} 与绑定 {binding.AdapterId} 不一致。");
        }

        if (!string.Equals(set.ProductId, binding.ProductId, StringComparison.Ordinal))
        {
            problems.Add($"映射集产品 {set.ProductId} 与绑定 {binding.ProductId} 不一致。");
        }

        // An empty set is reported, but the remaining checks still run, so the caller may get
        // several problems at once.
        if (set.Mappings.Count == 0)
        {
            problems.Add("映射集不能为空。");
        }

        // 绑定自身：OwnedFields 不能与 PreservedAreas 重叠（绑定自相矛盾）。
        foreach (var owned in binding.OwnedFields)
        {
            foreach (var preserved in binding.PreservedAreas)
            {
                // Every owned/preserved pair is tested, so one owned field overlapping two
                // preserved areas adds two problems.
                if (PathsOverlap(owned, preserved))
                {
                    problems.Add($"适配器绑定自相矛盾：授权字段 {owned} 与保留区 {preserved} 重叠。");
                }
            }
        }

        // Comparison is ordinal, so targets differing only in case, such as a.b and A.b, count as
        // distinct.
        var seenTargets = new HashSet<string>(StringComparer.Ordinal);

        foreach (var mapping in set.Mappings)
        {
            if (mapping is null)
            {
                problems.Add("映射集不能包含 null。");
                continue;
            }

            Required(mapping.TargetField, "targetField", problems);
            Required(mapping.SourceSlot, "sourceSlot", problems);
            Required(mapping.MappingRule, "mappingRule", problems);

            var target = mapping.TargetField;
            // A blank target was already reported by Required, so the duplicate and authorization
            // checks below are skipped for it.
            var targetOk = !string.IsNullOrWhiteSpace(target);

            // 重复目标字段：同一目标只能被声明一次。
            if (targetOk && !seenTargets.Add(target))
            {
                problems.Add($"重复目标字段：{target}。");
            }

            // 目标字段必须 ⊆ 绑定受控字段，且不能落进保留区（含子路径重叠）。
            if (targetOk && !IsAuthorizedTarget(binding, target))
            {
                problems.Add($"目标字段 {target} 不在适配器授权字段集合内（或与保留区重叠）。");
            }
        }

        return problems;
    }

    /// <summary>目标字段是否被授权：等于或子树落在某条授权字段内，且不与保留区重叠。</summary>
    public static bool IsAuthorizedTarget(AdapterBinding binding, string targetField)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetField);

        // 保留区优先：只要与任一保留区重叠，就拒绝。
        if (IsOverlappingAny(binding.PreservedAreas, targetField))
        {
            // Example: preserved area server and target server.tls.key overlap, so the target is
            // refused even if server is owned.
            return false;
        }

        // Owned server accepts server and server.port, but not serverName, because IsUnder
        // requires the trailing dot.
        return binding.OwnedFields.Any(owned => IsUnder(owned, targetField));
    }

    /// <summary>把映射集格式化为中文说明（用于「帮我配置」预览，秘密槽位只显示名字不显示值）。</summary>
    public static IReadOnlyList<string> Describe(ConfigFieldMappingSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var lines = new List<string>();
        // Secret kinds get the masked label, Fixed gets the fixed-value label, and every other
        // kind gets the non-secret label; only slot names and rules are printed, never values.
        lines.AddRange(set.Mappings.Select(mapping =>
            $"{mapping.TargetField} ← {mapping.SourceSlot}" +
            $"（{(mapping.IsSecret ? "秘密，只给掩码" : mapping.ValueKind == MappingValueKind.Fixed ? "固定值" : "非秘密")}" +
            $"；规则：{mapping.MappingRule}）"));
        return lines.AsReadOnly();
    }

    /// <summary>target 是否位于 area 的子树内（area 自身也算）。</summary>
    private static bool IsUnder(string area, string field) =>
        string.Equals(area, field, StringComparison.Ordinal) ||
        field.StartsWith(area + ".", StringComparison.Ordinal);

    /// <summary>
    /// Blank or whitespace areas are skipped rather than treated as overlapping.
    /// </summary>
    private static bool IsOverlappingAny(IReadOnlyList<string> areas, string field) =>
        areas.Any(area => !string.IsNullOrWhiteSpace(area) && PathsOverlap(area, field));

    /// <summary>两条 dotted JsonPath 是否相互包含（任一方向）。</summary>
    private static bool PathsOverlap(string left, string right) =>
        IsUnder(left, right) || IsUnder(right, left);

    private static void Required(string value, string fieldName, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            problems.Add($"{fieldName} 不能为空。");
            return;
        }

        // Any control character, such as a tab or newline, adds a problem; this runs only for
        // non-blank values because of the return above.
        if (value.Any(char.IsControl))
        {
            problems.Add($"{fieldName} 含控制字符。");
        }
    }
}
