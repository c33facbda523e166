namespace PelteRex.App.Startup;

/// <summary>
/// Each array holds paths sorted ordinally.
/// </summary>
public sealed record UiGateFileDelta(
    string[] Created,
    string[] Changed,
    string[] Deleted);

public static class UiGateEvidence
{
    /// <summary>
    /// Paths match case-insensitively, and "changed" means the key is on both sides with a
    /// different hash. For example, before {a:1, b:2} and after {A:1, b:3, c:4} give Created [c],
    /// Changed [b], Deleted []. Input keys differing only by case make the dictionary copy throw.
    /// </summary>
    public static UiGateFileDelta Compare(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        var old = new Dictionary<string, string>(before, StringComparer.OrdinalIgnoreCase);
        var now = new Dictionary<string, string>(after, StringComparer.OrdinalIgnoreCase);
        return new UiGateFileDelta(
            now.Keys.Except(old.Keys, StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToArray(),
            now.Where(pair => old.TryGetValue(pair.Key, out string? prior) && prior != pair.Value)
                .Select(pair => pair.Key).Order(StringComparer.Ordinal).ToArray(),
            old.Keys.Except(now.Keys, StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToArray());
    }
}
