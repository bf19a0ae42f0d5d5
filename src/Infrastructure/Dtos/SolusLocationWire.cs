/*
 * One location from a locations list response, carrying its visibility flag and references to the
 * plans offered there.
 */
namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Every member is nullable, so a field absent from the JSON deserializes to null.
/// </summary>
internal sealed record SolusLocationWire(
    [property: JsonPropertyName("id")] int? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("is_visible")] bool? IsVisible,
    [property: JsonPropertyName("available_plans")] IReadOnlyList<SolusRefWire>? AvailablePlans);
