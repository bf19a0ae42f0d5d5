namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// Disk usage block; <c>actual_size</c> is the space actually consumed.
/// </summary>
internal sealed record SolusDiskUsageWire(
    [property: JsonPropertyName("actual_size")] long? ActualSize);
