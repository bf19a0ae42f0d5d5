namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// <c>ip_addresses</c> block holding the IPv4 and IPv6 entries of a server.
/// </summary>
internal sealed record SolusIpAddressesWire(
    [property: JsonPropertyName("ipv4")] IReadOnlyList<SolusIpv4Wire>? Ipv4,
    [property: JsonPropertyName("ipv6")] IReadOnlyList<SolusIpv6Wire>? Ipv6);
