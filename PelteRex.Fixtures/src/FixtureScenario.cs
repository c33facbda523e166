/*
 * Describes an isolated test scenario as an immutable record that pairs a FixtureScenarioKind with
 * display text and lists of the hazards and expected behaviors it exercises.
 */
namespace PelteRex.Fixtures;

/// <summary>
/// 隔离场景描述：场景类型、中文标题与说明，以及这一场景可触发的风险集合与预期行为。
/// </summary>
public sealed record FixtureScenario(
    FixtureScenarioKind Kind,
    string Id,
    string Title,
    string Description,
    IReadOnlyList<string> Hazards,
    IReadOnlyList<string> ExpectedBehaviors);

/// <summary>11 个隔离场景，顺序即目录顺序（FIX-01 … FIX-11）。</summary>
public enum FixtureScenarioKind
{
    MockAgent,
    SanitizedConfig,
    SanitizedKey,
    NormalConfig,
    BrokenFormat,
    ExternalConflict,
    WriteInterrupted,
    RollbackFailure,
    MediaIdentityAmbiguous,
    ColdStartRecovery,
    /// <summary>
    /// Each member's ordinal follows its position, so new kinds go after this one to keep the
    /// existing values and catalog order unchanged.
    /// </summary>
    CopyDiskRefused,
}
