// The host's parts the plug-in is handed, as the example host makes them: the host itself can't be had here.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.Example;

/// <summary>The plug-in store, kept in memory for as long as the host runs.</summary>
public sealed class MemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public Task<string?> GetAsync(string key, CancellationToken ct) =>
        Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}

/// <summary>A transport whose clients trust one certificate only: the one the stand-in wrote.</summary>
public sealed class PinnedTransport(string certificateFile) : IPanelTransport
{
    private readonly X509Certificate2 _pinned = X509Certificate2.CreateFromPem(File.ReadAllText(certificateFile));

    public HttpClient CreateClient() => new(Handler());

    public HttpClientHandler Handler() => new()
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            certificate is not null && certificate.RawData.AsSpan().SequenceEqual(_pinned.RawData),
    };
}
