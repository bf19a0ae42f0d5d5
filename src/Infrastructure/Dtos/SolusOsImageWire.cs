using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Wire DTO for one OS family entry in a SolusVM OS image listing.
/// Carries an inner <see cref="Versions"/> array of the family's versions.
/// </summary>
internal sealed record SolusOsImageWire(
    [property: JsonPropertyName("id")] int? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("versions")] IReadOnlyList<SolusOsImageVersionWire>? Versions,
    [property: JsonPropertyName("is_visible")] bool? IsVisible);
