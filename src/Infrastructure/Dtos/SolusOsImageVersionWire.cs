using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Inner version row inside a SolusVM OS image entry.
/// </summary>
internal sealed record SolusOsImageVersionWire(
    [property: JsonPropertyName("id")] int? Id,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("is_visible")] bool? IsVisible);
