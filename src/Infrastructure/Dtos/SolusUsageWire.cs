/*
 * Reads a usage JSON object's cpu, network and disk members; an absent or null member reads as
 * null.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

internal sealed record SolusUsageWire(
    [property: JsonPropertyName("cpu")] double? Cpu,
    [property: JsonPropertyName("network")] SolusNetworkUsageWire? Network,
    [property: JsonPropertyName("disk")] SolusDiskUsageWire? Disk
);
