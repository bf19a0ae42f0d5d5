/*
 * One IPv4 entry of a server's ip_addresses block: the address and whether it is primary.
 */
namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record SolusIpv4Wire(
    [property: JsonPropertyName("ip")] string? Ip,
    [property: JsonPropertyName("is_primary")] bool? IsPrimary);
