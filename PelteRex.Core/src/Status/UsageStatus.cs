namespace PelteRex.Core.Status;

/// <summary>证据来源类别。只有 RealAuthorized 代表真实授权环境中的结果。</summary>
public enum EvidenceKind
{
    None,
    UnitTest,
    FixtureTarget,
    RealAuthorized,
}

/// <summary>三层使用结果：配置已写入（CONFIG_WRITTEN）→ Agent 已加载（AGENT_LOADED）→ 请求成功（REQUEST_SUCCEEDED）。</summary>
public enum UsageLayer
{
    ConfigWriteVerified,
    AgentLoaded,
    RequestSucceeded,
}

public sealed record UsageLayerStatus(
    UsageLayer Layer,
    bool Achieved,
    EvidenceKind Evidence,
    string? EvidenceReference,
    string ChineseText);

public sealed record UsageStatusReport(IReadOnlyList<UsageLayerStatus> Layers)
{
    /// <summary>
    /// The first status of the layer, or null when the report has none.
    /// </summary>
    public UsageLayerStatus? Find(UsageLayer layer) => Layers.FirstOrDefault(status => status.Layer == layer);
}

public static class UsageStatusRules
{
    /// <summary>三层都保持「未运行」，没有任何证据。</summary>
    public static UsageStatusReport NotRun() => new(
        Enum.GetValues<UsageLayer>()
            .Select(layer => new UsageLayerStatus(layer, false, EvidenceKind.None, null, "未运行"))
            .ToList());

    /// <summary>
    /// Throws InvalidOperationException when a layer is missing, duplicated or unknown, when an
    /// achieved layer has no evidence kind or no evidence reference, or when a layer is achieved
    /// while the layer below it is not (loaded needs written, request needs loaded).
    /// </summary>
    public static void Validate(UsageStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(report.Layers);
        var ladder = Enum.GetValues<UsageLayer>();
        foreach (var layer in ladder)
        {
            var count = report.Layers.Count(status => status.Layer == layer);
            if (count != 1)
            {
                throw new InvalidOperationException($"使用层 {layer} 必须恰好出现一次，实际 {count} 次。");
            }
        }

        if (report.Layers.Count != ladder.Length)
        {
            throw new InvalidOperationException("使用状态含有未知的层。");
        }

        for (var i = 0; i < ladder.Length; i++)
        {
            var status = report.Find(ladder[i])!;
            if (!status.Achieved)
            {
                continue;
            }

            if (status.Evidence == EvidenceKind.None || string.IsNullOrWhiteSpace(status.EvidenceReference))
            {
                throw new InvalidOperationException($"使用层 {status.Layer} 标为已达成，但没有证据。");
            }

            if (i > 0 && !report.Find(ladder[i - 1])!.Achieved)
            {
                throw new InvalidOperationException($"使用层 {status.Layer} 已达成，但前置层 {ladder[i - 1]} 未达成。");
            }
        }
    }
}
