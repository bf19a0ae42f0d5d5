using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// One plan entry in a SolusVM plan listing.
/// </summary>
internal sealed record SolusPlanWire(
    [property: JsonPropertyName("id")] int? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("params")] SolusPlanParamsWire? Params,
    [property: JsonPropertyName("is_visible")] bool? IsVisible);
