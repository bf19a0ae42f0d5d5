using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Wire envelope for <c>GET /api/v1/servers</c> — the server-list response
/// shape: snake-case <c>data</c> + <c>links</c> envelope. Every row
/// arrives in <see cref="Data"/> with the same shape.
/// </summary>
/// <param name="Data">Server rows.</param>
/// <param name="Links">Pagination links.</param>
internal sealed record SolusServersWire(
    [property: JsonPropertyName("data")] IReadOnlyList<SolusServerWire> Data,
    [property: JsonPropertyName("links")] SolusLinksWire Links);

/// <summary>
/// Wire envelope for a single server response: one
/// <c>data</c>-wrapped row, snake-case fields throughout.
/// </summary>
/// <param name="Data">The inner server descriptor.</param>
internal sealed record SolusServerEnvelopeWire(
    [property: JsonPropertyName("data")] SolusServerWire Data);

/// <summary>
/// Inner wire shape of one server row, with snake-case wire keys.
/// Unknown extra fields are tolerated by the default
/// <c>System.Text.Json</c> behaviour.
/// </summary>
/// <param name="Id">Numeric platform-side id.</param>
/// <param name="Name">Server display name.</param>
/// <param name="Description">Optional operator-supplied description.</param>
/// <param name="Status">Lifecycle status.</param>
/// <param name="IsProcessing">True when a long-running operation
/// is still in flight.</param>
/// <param name="Specifications">Disk / RAM / vCPU shape.</param>
/// <param name="IpAddresses">Allocated address set.</param>
/// <param name="Plan">Currently-active plan reference.</param>
/// <param name="Usage">Operational usage counters.</param>
internal sealed record SolusServerWire(
    [property: JsonPropertyName("id")] int? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("is_processing")] bool? IsProcessing,
    [property: JsonPropertyName("specifications")] SolusSpecificationsWire? Specifications,
    [property: JsonPropertyName("ip_addresses")] SolusIpAddressesWire? IpAddresses,
    [property: JsonPropertyName("plan")] SolusRefWire? Plan,
    [property: JsonPropertyName("usage")] SolusUsageWire? Usage);

/// <summary>
/// Specifications block on a server wire row — three numeric fields
/// with snake-case keys.
/// </summary>
/// <param name="Disk">Disk size.</param>
/// <param name="Ram">RAM size.</param>
/// <param name="Vcpu">Virtual CPU count.</param>
internal sealed record SolusSpecificationsWire(
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("ram")] long? Ram,
    [property: JsonPropertyName("vcpu")] int? Vcpu);
