// Stand-in for the Hostpanel plug-in SDK, which can't be had here: only the members the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The host's key-value store, kept for each plug-in.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
