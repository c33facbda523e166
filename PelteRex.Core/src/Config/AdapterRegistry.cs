/*
 * Maps product ids to native config adapters, so callers can look one up and ask whether it may
 * write real config. Ids match by exact ordinal comparison, so ids that differ only in case stay
 * separate.
 */
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Config;

public sealed class AdapterRegistry
{
    private readonly Dictionary<string, INativeConfigAdapter> _adapters = new(StringComparer.Ordinal);

    public void Register(INativeConfigAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // A second adapter with the same product id replaces the first without error.
        _adapters[adapter.Binding.ProductId] = adapter;
    }

    public IReadOnlyList<AdapterBinding> Bindings
    {
        get
        {
            List<AdapterBinding> items = [];
            items.AddRange(_adapters.Values.Select(adapter => adapter.Binding));
            return items.AsReadOnly();
        }
    }

    public bool TryResolve(string productId, out INativeConfigAdapter adapter)
        => _adapters.TryGetValue(productId, out adapter!);

    public bool CanAutoConfigure(string productId)
        => _adapters.TryGetValue(productId, out INativeConfigAdapter? adapter)
           && adapter.Binding.AllowsRealWrite;
}
