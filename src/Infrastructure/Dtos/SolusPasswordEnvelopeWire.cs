using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Top-level envelope returned by SolusVM's password calls.
/// </summary>
internal sealed record SolusPasswordEnvelopeWire(
    [property: JsonPropertyName("data")] SolusPasswordWire? Data);
