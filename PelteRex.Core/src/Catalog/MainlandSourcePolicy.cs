/*
 * Pure predicates over a source link: a domestic candidate needs the DOMESTIC_CANDIDATE role and a
 * page kind, and opening as a user download is always refused.
 */
namespace PelteRex.Core.Catalog;

/// <summary>纯策略辅助。它们都不访问网络，也不打开浏览器。</summary>
public static class MainlandSourcePolicy
{
    public static bool IsDomesticCandidate(AgentSourceLink source)
        => source.AudienceRole == "DOMESTIC_CANDIDATE"
            && source.Kind is "DOWNLOAD_PAGE" or "PRODUCT_PAGE" or "RELEASE_PAGE";

    /// <summary>没有真实 unauthenticated User Action 验收证据时，绝不能自动打开。</summary>
    public static bool MayOpenAsUserDownload(AgentSourceLink source) => false;
}
