/*
 * Describes a fixed set of agent icons, each bundled as an application pack resource with a
 * recorded SHA-256 and an origin URL, and resolves an id to the icon that should be drawn. Two
 * frozen ordinal tables cooperate: DisplayById supplies the file and hash actually shown, and ById
 * holds full records built by Create, which joins the pack prefix to file names and swaps in the
 * display file when one exists. Lookups go through For, which never returns null and falls back to
 * a neutral icon for unknown or null ids. DisplayById must be initialized before ById, because
 * Create reads it.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace PelteRex.App.Updates;

/// <summary>
/// Source and Sha256 describe the file tied to OfficialUrl, while the Display pair describes what
/// the UI renders; the two pairs match unless an initializer overrides them.
/// </summary>
public sealed record OfficialAgentIcon(
    string Id,
    string Source,
    string Status,
    string OfficialUrl,
    string Sha256,
    string RightsCaveat)
{
    /// <summary>
    /// Defaults to the primary constructor's Source, so a record built without an object
    /// initializer shows its source file; Create replaces it with the display file when one is
    /// listed.
    /// </summary>
    public string DisplaySource { get; init; } = Source;

    public string DisplaySha256 { get; init; } = Sha256;

    /// <summary>
    /// Exact, case-sensitive match on two status strings; any other value, including the
    /// NEUTRAL_FALLBACK status that For returns, reads as not verified.
    /// </summary>
    public bool IsVerifiedOfficial =>
        Status is "VERIFIED_TLS" or "VERIFIED_OFFICIAL_INLINE";
}

public static class OfficialAgentIcons
{
    /// <summary>
    /// Pack URI into this application's resources. Every file named in the tables must be compiled
    /// into the PelteRex assembly under Assets/AgentIcons, or the image will not resolve.
    /// </summary>
    private const string PackPrefix = "pack://application:,,,/PelteRex;component/Assets/AgentIcons/";
    /// <summary>
    /// Used only by the fallback in For, and it has no entry in DisplayById, so the fallback's
    /// display source is this same file.
    /// </summary>
    private const string NeutralFile = "neutral-generic.png";
    /// <summary>
    /// Copied into every record that Create builds, including the fallback, so callers can show it
    /// next to any icon.
    /// </summary>
    private const string RightsCaveat =
        "Official source transport was checked; distribution, trademark, and redistribution permission were not reviewed or inferred.";

    /// <summary>
    /// Static initializers run in textual order, so this table must stay above ById; moved below
    /// it, Create would read a null table and type initialization would fail. Every id in ById
    /// below also appears here, so each listed icon takes its display file and hash from this
    /// table.
    /// </summary>
    private static readonly FrozenDictionary<string, (string File, string Sha256)> DisplayById =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            ["CAT-01"] = ("display-cat-01.png", "97a59f71819d8107b93a17d07c9ce7379a6da1f330d472addd66c29788cc32ff"),
            ["CAT-02"] = ("display-cat-02.png", "ff340819373e55f14c8a8a94422de47a999890d0a8f5f9294d6857e9fa5943e2"),
            ["CAT-03"] = ("display-cat-03.png", "5cebb5dfdaa74dba906a6c86a85b0d076db0e0a06fa8c22070d83eeb0a1f2dd9"),
            ["CAT-04"] = ("display-cat-04.png", "0cd5d2afed936343970080813c9b5627d2fffb5f92df802aa7ca7caaeb291275"),
            ["CAT-05"] = ("display-cat-05.png", "75d535f25a8aad868f3fbd7fb00b1c4da5acd0a4f749c23dbb05aba73340296a"),
            ["CAT-06"] = ("display-cat-06.png", "536bcda026563ece97f578f2b487d1cc35e24abe5f46f555cf2649822b29386d"),
            ["CAT-07"] = ("display-cat-07.png", "c84a062c24f99180b7e5bf3e5cc2d7555a0c6e6bad647d1942bf1ea44d70dc68"),
            ["CAT-08"] = ("display-cat-08.png", "4402d212b0f7e88a5e0e61a330369648dfdd2090c638f0c4347e2a847c0593bc"),
            ["CAT-09"] = ("display-cat-09.png", "35f28c0c6b9dc37cc397af654e42be15408b457b9596211d9400290e8840a4cb"),
            ["CAT-10"] = ("display-cat-10.png", "ae099a973b5628c23ea29f8a94eb9d19f4af9655f072a37d12ccf28990c1ebd9"),
            ["CAT-11"] = ("display-cat-11.png", "f4dff497d49997e88d44e42b11d59f5e20dfb1348fbeac0b31170e9b515ac798"),
            ["CAT-12"] = ("display-cat-12.png", "162389dbe8de2eaae80e87b2c15bdfb40a3dccc44d2967d46e89acfb0bc2ec83"),
            ["CAT-13"] = ("display-cat-13.png", "5bf9df65d6f4b29f03e2153bf71d57e70b1b740fa8cbbb3e8f424ed9fc20bbd4"),
            ["CAT-14"] = ("display-cat-14.png", "b296220914e3fbb069fe137052c87f1d6255e72d45b4187c134d2c64ddf68983"),
            ["CAT-15"] = ("display-cat-15.png", "7d4eb009dae876c89210fc929d9d631082d2d5a20eea98b7e77a3aef9fd5ba71"),
            ["CAT-16"] = ("display-cat-16.png", "751a8b0432cac87fc1554938f9366bae72a264f47d3301aa847e188124e48829"),
            ["CAT-17"] = ("display-cat-17.png", "b2edde6be80965f5223645027a2353d76303631c5c737c9235794dfedd9ce131"),
            ["CAT-18"] = ("display-cat-18.png", "61c22f3225887cf8ac97162eb9c72ef38411eeab1c4eccdf876321d546e5c020"),
            ["CAT-19"] = ("display-cat-19.png", "831e75b71020df6f35e62cbfa33e7a08ec02f8ccbb8b538f39939c9b74d138c1"),
            ["CAT-20"] = ("display-cat-20.png", "f87d0002dba9870ede035e499f0e1fb572a6d6db88855ea4062612e101b6367f"),
            ["CAT-21"] = ("display-cat-21.png", "475ad8eb855aa34ebb9b6908b82b9eab103921983c0874b7f986a5c58f23292c"),
            ["CAT-22"] = ("display-cat-22.png", "13d103efba3bccdb03e13cc148e9ffd22f2a486afab48539f47229042e40668d"),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Ordinal keys make lookups case-sensitive: "CAT-01" matches, "cat-01" falls back to the
    /// neutral icon. Duplicate keys in this initializer would not throw; the later entry would
    /// overwrite the earlier one.
    /// </summary>
    private static readonly FrozenDictionary<string, OfficialAgentIcon> ById =
        new Dictionary<string, OfficialAgentIcon>(StringComparer.Ordinal)
        {
            ["CAT-01"] = Create("CAT-01", "cat-01-official.png", "VERIFIED_TLS", "https://www.meta.ai/favicon.ico", "d0c477dd3388d7830955261a0d16670314e3760d433d043e09cd9b1e0c034cc7"),
            ["CAT-02"] = Create("CAT-02", "cat-02-official.png", "VERIFIED_TLS", "https://is1-ssl.mzstatic.com/image/thumb/Purple211/v4/c7/79/89/c77989be-de98-6c64-b2e0-425d52fa86bc/AppIcon-0-0-1x_U007epad-0-0-0-1-0-85-220.png/512x512bb.jpg", "daea7e93069e89b6dbe088b620bf6002dbab2aa91984ebbfbf696ccb963b1308"),
            ["CAT-03"] = Create("CAT-03", "doubao.png", "VERIFIED_TLS", "https://lf-flow-web-cdn.doubao.com/obj/flow-doubao/doubao/chat/favicon-doubao.png", "f4467b1b14a9588a40ccf2f312c2a2c9d285d69d9f7ab8c20eea375a547d5ea5"),
            ["CAT-04"] = Create("CAT-04", "deepseek.ico", "VERIFIED_TLS", "https://www.deepseek.com/favicon.ico", "30a4420e6e4dcb17fd7de560c5004346c2bc8cd971d2d5f5ee15326603e51321"),
            ["CAT-05"] = Create("CAT-05", "qianwen.png", "VERIFIED_TLS", "https://img.alicdn.com/imgextra/i2/O1CN01taBbMS1CfyJoOt0lB_!!6000000000109-2-tps-80-80.png", "cd9390bc4209c319121d111f3a1f535b3c7dd909b8f860d41acc9744138d58df"),
            ["CAT-06"] = Create("CAT-06", "cat-06-official.png", "VERIFIED_OFFICIAL_INLINE", "https://www.midjourney.com/home", "5ad749733b059d3465b164d1b0def77353f8af6b27e9bc005def909dbcaa00d1"),
            ["CAT-07"] = Create("CAT-07", "cat-07-official.png", "VERIFIED_TLS", "https://assets.claude.com/95a868946ac8a31e5ff832e2899f294aa368b836.png?w=32&h=32", "b28b98e4c9dbf7c85e0ce5b5c74b90fe5738cc19efe6525e52ef3890064c9571"),
            ["CAT-08"] = Create("CAT-08", "cat-08-official.png", "VERIFIED_TLS", "https://play-lh.googleusercontent.com/-VnI9BrQO0PYyZG15YE6wt68KOmZ7AXGAqGti58g25ES1XdXWDBaaWUMIewHaiROwge6ibvn_b3WalmpgWGG=s0-br30", "cc1e68156cdd26fbd8b0c82eb80c83913eab9ae5b538d5d787020c590c277cbe"),
            ["CAT-09"] = Create("CAT-09", "jimeng.ico", "VERIFIED_TLS", "https://lf3-lv-buz.vlabstatic.com/obj/image-lvweb-buz/common/images/dreamina-v1.ico", "1526054322006955f0bb748c45af230c57bff29a188c463169ee0ac0b2406203"),
            ["CAT-10"] = Create("CAT-10", "coze.ico", "VERIFIED_TLS", "https://lf-coze-web-cdn.coze.cn/obj/coze-web-cn/coze-space/static/favicon2.ico", "2502e491af60b041766702fd7a7d46a90bc8d89d7ddeb014e1167a6be1bcbec6"),
            ["CAT-11"] = Create("CAT-11", "cat-11-official.png", "VERIFIED_TLS", "https://images.squarespace-cdn.com/content/v1/6213c340453c3f502425776e/804f0e8b-0028-4262-a8b0-b9f1c5de72c0/favicon.ico?format=100w", "3ad1fd122c6db232b8628a48be8f194ecf975b89949b144a46a0c3bd540922fa"),
            ["CAT-12"] = Create("CAT-12", "cat-12-official.png", "VERIFIED_TLS", "https://www.gstatic.com/lamda/images/gemini_sparkle_4g_512_lt_f94943af3be039176192d.png", "5e7cfecaa53f4f65a313fe89b0f389548126544a78fad8489510c70ae641a4a1"),
            ["CAT-13"] = Create("CAT-13", "cat-13-official.png", "VERIFIED_TLS", "https://download.codebuddy.cn/web/workbuddy/788eb1c5ba3681efa98cf7b58ae688e293c1bb34/assets/logo.svg", "0b866b1a5beebfe140f9e75ac781b8469745ae3e329563100fc81e1da57dc043"),
            ["CAT-14"] = Create("CAT-14", "cat-14-official.png", "VERIFIED_TLS", "https://s16-kling.klingai.com/kos/s101/nlav112918/kling-homepage-aio/logo-180x180.png", "6cb6f7857be8c718a6d6768da67389e169abdacbe5402933378a19a812da9995"),
            ["CAT-15"] = Create("CAT-15", "cat-15-official.png", "VERIFIED_TLS", "https://cdn.openai.com/sora/assets/apple-touch-icon-nf2.png", "5aba062523dedb6ce55ccd4716cab3b9643ca322e8c5e98095cbb03bd364b863"),
            ["CAT-16"] = Create("CAT-16", "cat-16-official.png", "VERIFIED_TLS", "https://firefly.adobe.com/releases/2b105e6d86dfa914e2d1f1aafa64db5fd1a89f9f/assets/fi_android_192-DXlUnW6D.png", "a1bfa88c8ccf656beff5b54e947e0b9240ab36025fdac858c729b78e8c529ed8"),
            ["CAT-17"] = Create("CAT-17", "kimi.ico", "VERIFIED_TLS", "https://www.kimi.com/favicon.ico", "df91c1ecf1d4894cf05845cdce44549ed3ccca3478b97a70972d1bc82ac4f2d1"),
            ["CAT-18"] = Create("CAT-18", "cat-18-official.png", "VERIFIED_TLS", "https://gips2.baidu.com/it/u=2425509911,1152833435&fm=3028&app=3028&f=PNG&fmt=auto&q=100&size=f512_512", "bb91d2b5fcc953b90f8623451402c2cc9fe3c84f9167061f726861e22acc9209"),
            ["CAT-19"] = Create("CAT-19", "ollama.png", "VERIFIED_TLS", "https://ollama.com/public/icon-16x16.png", "7dcf96f6fd93e190b46ccba5145d8e14f0fd52dc6f36c7a864e4d388c7ab3d88"),
            ["CAT-20"] = Create("CAT-20", "cat-20-official.png", "VERIFIED_TLS", "https://openclaw.ai/apple-touch-icon.png", "e8c7ce0a3a6c52bd904cc55e31a5b3a8b6392dcd70ba9e220ecf0ef1d6bd8c16"),
            ["CAT-21"] = Create("CAT-21", "yuanbao.png", "VERIFIED_TLS", "https://static.yuanbao.tencent.com/m/yuanbao-web/favicon_new@32.png", "43bdb989125d45e484520a98a50c6def611a0242d0f381c2ec6a9092c7b264d8"),
            ["CAT-22"] = Create("CAT-22", "chatglm.ico", "VERIFIED_TLS", "https://chatglm.cn/favicon.ico", "94e48956654f0b02d7a113628cdea50819579c6bccecec8888928f321c0f997d"),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Exposes only the 22 table records; the fallback that For builds is never part of this
    /// collection.
    /// </summary>
    public static IReadOnlyCollection<OfficialAgentIcon> All => ById.Values;

    /// <summary>
    /// Returns the display URI rather than Source. For example, "CAT-01" gives the pack prefix plus
    /// "display-cat-01.png", not "cat-01-official.png".
    /// </summary>
    public static string SourceFor(string? id) => For(id).DisplaySource;

    /// <summary>
    /// Never returns null, so callers can read members without checking; unknown ids come back as a
    /// usable neutral record instead of throwing.
    /// </summary>
    public static OfficialAgentIcon For(string? id)
    {
        // The null check comes first because TryGetValue throws on a null key.
        if (id is null || !ById.TryGetValue(id, out var icon))
        {
            // Builds a new record on each call rather than caching one. Record equality still
            // makes any two fallbacks compare equal, and their empty URL and hash plus the
            // unlisted status keep IsVerifiedOfficial false.
            return Create("UNKNOWN", NeutralFile, "NEUTRAL_FALLBACK", "", "");
        }

        return icon;
    }

    /// <summary>
    /// Joins PackPrefix to the file name for Source and, when the id is in DisplayById, to that
    /// table's file for DisplaySource. The hash follows the same choice, so DisplaySource and
    /// DisplaySha256 always come from the same row. For "CAT-01", Source ends in
    /// "cat-01-official.png" and DisplaySource ends in "display-cat-01.png", with the display hash
    /// from DisplayById.
    /// </summary>
    private static OfficialAgentIcon Create(
        string id,
        string file,
        string status,
        string url,
        string sha256)
        => new(id, PackPrefix + file, status, url, sha256, RightsCaveat)
        {
            DisplaySource = DisplayById.TryGetValue(id, out var display)
                ? PackPrefix + display.File
                : PackPrefix + file,
            DisplaySha256 = DisplayById.TryGetValue(id, out display) ? display.Sha256 : sha256,
        };
}
