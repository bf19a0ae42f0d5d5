using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Storage;

/// <summary>
/// The SDK plugin store behind the adapter's persistence port. A mark is a key with a placeholder
/// value and its absence is read from a miss rather than from a stored false.
/// </summary>
internal sealed class SolusMarkStore : ISolusMarks
{
    private readonly IPluginStore _store;

    public SolusMarkStore(IPluginStore store)
    {
        _store = store;
    }

    public async Task<bool> IsSetAsync(int id, SolusMark mark, CancellationToken ct)
    {
        // Any stored value counts as set, whatever it holds; only a miss reads as unset.
        return await _store.GetAsync(SolusMarkKeys.For(id, mark), ct) is not null;
    }

    public async Task SetAsync(int id, SolusMark mark, bool present, CancellationToken ct)
    {
        var key = SolusMarkKeys.For(id, mark);
        // Unsetting removes the key instead of storing a false value, so a later IsSetAsync sees a
        // miss.
        if (present)
        {
            // The value is never read back; it only makes the key exist.
            await _store.SetAsync(key, SolusMarkKeys.SetValue, ct);
        }
        else
        {
            await _store.RemoveAsync(key, ct);
        }
    }

    public async Task ClearAsync(int id, CancellationToken ct)
    {
        // Every defined mark, not only the ones the caller knows are set: enumerating the enum keeps
        // a new mark from being forgotten here.
        foreach (var mark in Enum.GetValues<SolusMark>())
        {
            await _store.RemoveAsync(SolusMarkKeys.For(id, mark), ct);
        }
    }
}
