/*
 * One page of a locations list: the location items, plus the links block whose next value points
 * to the following page.
 */
namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

internal sealed record SolusLocationsWire(
    [property: JsonPropertyName("data")] IReadOnlyList<SolusLocationWire>? Data,
    [property: JsonPropertyName("links")] SolusLinksWire? Links);
