using PelteRex.Core.Media;

namespace PelteRex.Fixtures;

/// <summary>
/// 夹具介质身份：按场景给定的结论生成身份结果，证据字段带夹具标记。
/// 它不是探测器，不读取任何设备，也不能当作真实授权介质的确认。
/// </summary>
public static class FixtureMediaIdentityProbe
{
    public const string FixtureEvidenceMarker = "FIXTURE_MEDIA_IDENTITY";

    /// <summary>The date is stamped in local yyyy-MM-dd form when the result is made.</summary>
    public static MediaIdentityResult Result(MediaIdentityOutcome outcome) => new(
        outcome,
        FixtureEvidenceMarker + ":" + outcome,
        $"夹具介质身份（{outcome}）：仅对隔离夹具有效，不代表任何真实授权介质。",
        DateTimeOffset.Now.ToString("yyyy-MM-dd"));
}
