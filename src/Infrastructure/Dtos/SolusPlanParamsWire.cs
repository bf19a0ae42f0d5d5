using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Resource limits attached to a SolusVM plan.
/// </summary>
internal sealed record SolusPlanParamsWire(
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("ram")] long? Ram,
    [property: JsonPropertyName("vcpu")] int? Vcpu);
