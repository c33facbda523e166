/*
 * Checks release gating with the shipped catalog. The freeze records built from the catalog each
 * validate, yet the default staged plan and a not-run usage report still leave three blockers.
 * Promoting a record without evidence fails validation. The authorization request must list every
 * stage in order. Usage reports with a missing, duplicated, unevidenced or out-of-sequence layer
 * must throw.
 */
using PelteRex.Core.Agents;
using PelteRex.Core.Catalog;
using PelteRex.Core.Release;
using PelteRex.Core.Status;
using Xunit;

namespace PelteRex.Tests;

public sealed class ReleaseTests
{
    /// <summary>
    /// Loads the catalog against its expected hash; the null-forgiving operator assumes the load
    /// succeeds.
    /// </summary>
    private static AgentCatalogDocument ShippedCatalog() =>
        CatalogStartup.Load(CatalogTests.CatalogPath, CatalogContract.ExpectedSha256).Catalog!;

    [Fact]
    public void ReleaseOnTheDefaultPlanWithShippedFreezeRecordsIsRefused()
    {
        var registry = FreezeRecordFactory.FromCatalog(ShippedCatalog());

        var decision = ReleaseReadiness.Evaluate(StagedValidationPlan.CreateDefault(), registry, UsageStatusRules.NotRun());

        Assert.False(decision.Allowed);
        Assert.Equal(3, decision.Blockers.Count);
        // The blockers come in a fixed order: staged validation first, reporting all 12 stages
        // unfinished, then the write-permission and real-request layers.
        Assert.StartsWith("分阶段验证未完成 12/12", decision.Blockers[0]);
        Assert.Contains("可真实写入", decision.Blockers[1]);
        Assert.Contains("真实模型请求", decision.Blockers[2]);
        Assert.All(registry.Records, record => Assert.True(AgentFreezeValidator.Validate(record).Ok));
    }

    [Fact]
    public void PromotingASnapshotWithoutEvidenceFailsFreezeValidation()
    {
        var snapshot = FreezeRecordFactory.FromCatalog(ShippedCatalog()).Records[0];

        var result = AgentFreezeValidator.Validate(snapshot with { Status = FreezeStatus.VerifiedForWrite });

        Assert.False(result.Ok);
        Assert.Contains("许可未核验。", result.Problems);
        Assert.Contains("可真实写入的记录不得留有未核验项。", result.Problems);
    }

    [Fact]
    public void AuthorizationRequestNamesEveryStageInOrder()
    {
        var text = AuthorizationRequestBuilder.Build(StagedValidationPlan.CreateDefault(), "测试");

        Assert.Contains("以下 12 个阶段全部为「未运行」", text);
        // Looks up each stage's two-digit numbered heading (01., 02., …). A -1 would mean a stage
        // is missing, and equality with the sorted list proves plan order.
        var positions = StagedValidationPlan.Definitions
            .Select((definition, index) => text.IndexOf($"{index + 1:D2}. {definition.Title}", StringComparison.Ordinal))
            .ToList();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);
        Assert.Contains("所需授权：" + StagedValidationPlan.Describe(ValidationStage.MainlandNoVpn).Requires, text);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("duplicate")]
    [InlineData("no-evidence")]
    [InlineData("broken-ladder")]
    public void InvalidUsageStatusThrows(string fault)
    {
        var layers = UsageStatusRules.NotRun().Layers.ToList();
        // written marks layer 0 achieved with fixture evidence and a reference, the form the
        // faults below start from.
        var written = layers[0] with { Achieved = true, Evidence = EvidenceKind.FixtureTarget, EvidenceReference = "tx-1" };
        switch (fault)
        {
            case "missing": layers.RemoveAt(2); break;
            case "duplicate": layers.Add(layers[1]); break;
            case "no-evidence": layers[0] = written with { EvidenceReference = null }; break;
            // broken-ladder marks index 2 achieved as RequestSucceeded while index 1 stays
            // unachieved.
            default: layers[0] = written; layers[2] = written with { Layer = UsageLayer.RequestSucceeded }; break;
        }

        Assert.Throws<InvalidOperationException>(() => UsageStatusRules.Validate(new UsageStatusReport(layers)));
    }
}
