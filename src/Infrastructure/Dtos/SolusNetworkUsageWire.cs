namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// Network usage block with separate incoming and outgoing counters.
/// </summary>
internal sealed record SolusNetworkUsageWire(
    [property: JsonPropertyName("incoming")] long? Incoming,
    [property: JsonPropertyName("outgoing")] long? Outgoing);
