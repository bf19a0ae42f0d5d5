using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Top-level envelope returned by SolusVM's <c>vnc_up</c> call.
/// </summary>
internal sealed record SolusConsoleEnvelopeWire(
    [property: JsonPropertyName("data")] SolusConsoleWire? Data);

/// <summary>
/// Inner <c>data</c> object of a console answer: where the console is reached.
/// </summary>
internal sealed record SolusConsoleWire(
    [property: JsonPropertyName("url")] string? Url);
