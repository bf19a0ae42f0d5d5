using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Envelope returned by SolusVM's plan listing, with its paging links.
/// </summary>
internal sealed record SolusPlansWire(
    [property: JsonPropertyName("data")] IReadOnlyList<SolusPlanWire>? Data,
    [property: JsonPropertyName("links")] SolusLinksWire? Links);
