/*
 * One page of an OS image list, with the same links block used for paging through results.
 */
namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

internal sealed record SolusOsImagesWire(
    [property: JsonPropertyName("data")] IReadOnlyList<SolusOsImageWire>? Data,
    [property: JsonPropertyName("links")] SolusLinksWire? Links);
