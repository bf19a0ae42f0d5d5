namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>Pagination links block shared by the list endpoints.</summary>
internal sealed record SolusLinksWire(
    [property: JsonPropertyName("next")] string? Next);
