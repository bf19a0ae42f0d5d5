/*
 * One IPv6 entry: the address is read from primary_ip rather than ip, plus its primary flag.
 */
namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record SolusIpv6Wire(
    [property: JsonPropertyName("primary_ip")] string? PrimaryIp,
    [property: JsonPropertyName("is_primary")] bool? IsPrimary);
