using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;

/// <summary>
/// Translates server, plan, image and location wire shapes into the Domain models and the Hostpanel
/// SDK's virtual-server types.
///
/// A plan's disk and a server's specified disk both arrive as whole gibibytes and are converted to
/// bytes here. A server's specifications and usage totals are optional, so a server still appears
/// with whatever subset came back; a row without an identity is dropped rather than listed blank.
/// </summary>
internal static class SolusWireMapper
{
    /// <summary>
    /// 2^30 bytes per gibibyte, so a 20 GiB disk becomes 21,474,836,480 bytes. It is a long so the
    /// disk products are computed in long.
    /// </summary>
    private const long BytesPerGib = 1073741824L;

    /// <summary>
    /// CPU readings are accepted only from 0 to 100 inclusive. Anything outside that range reads
    /// null rather than being clamped.
    /// </summary>
    private const double MaxCpuPercent = 100.0;

    /// <summary>
    /// Maps one server (by id and name) into the Domain model, or null when the instance has no
    /// identity. Status collapses through the stable enum; IsProcessing defaults to
    /// false when absent. The plan id comes from the nested plan reference. Primary addresses are
    /// the entry marked primary, otherwise the first; absent or blank entries read null so a partial
    /// row still renders the rest.
    /// </summary>
    public static SolusServer? ToServer(SolusServerWire? wire)
    {
        // A null, zero or negative id, or a null or empty name, drops the row. A whitespace-only
        // name still passes.
        if (wire?.Id is not { } id || id <= 0 || string.IsNullOrEmpty(wire.Name))
        {
            return null;
        }

        var ipv4 = wire.IpAddresses?.Ipv4 ?? Array.Empty<SolusIpv4Wire>();
        var ipv6 = wire.IpAddresses?.Ipv6 ?? Array.Empty<SolusIpv6Wire>();

        // The entry flagged primary wins; otherwise the first entry is used, so an unflagged list
        // still yields an address. An empty list gives null.
        var ipv4Primary = ipv4.FirstOrDefault(address => address.IsPrimary == true) ?? ipv4.FirstOrDefault();
        var primaryIpv4 = ipv4Primary?.Ip;

        var ipv6Primary = ipv6.FirstOrDefault(range => range.IsPrimary == true) ?? ipv6.FirstOrDefault();
        var primaryIpv6 = ipv6Primary?.PrimaryIp;

        var network = wire.Usage?.Network;
        // Bandwidth is incoming plus outgoing, e.g. 300 + 200 = 500. If either side is missing,
        // the total is null rather than a partial sum.
        long? bandwidth = network?.Incoming is { } incoming && network.Outgoing is { } outgoing ? incoming + outgoing : null;

        double? cpu = wire.Usage?.Cpu is { } cpuPercent && cpuPercent >= 0 && cpuPercent <= MaxCpuPercent ? cpuPercent : null;
        return new SolusServer(
            Id: id,
            Name: wire.Name,
            Description: wire.Description,
            Status: SolusStatuses.Read(wire.Status),
            IsProcessing: wire.IsProcessing == true,
            PlanId: wire.Plan?.Id,
            Ipv4Address: string.IsNullOrEmpty(primaryIpv4) ? null : primaryIpv4,
            Ipv6Address: string.IsNullOrEmpty(primaryIpv6) ? null : primaryIpv6,
            MemoryBytes: wire.Specifications?.Ram,
            DiskBytes: wire.Specifications?.Disk is { } disk ? disk * BytesPerGib : null,
            CpuPercent: cpu,
            TrafficBytes: bandwidth,
            DiskUsedBytes: wire.Usage?.Disk?.ActualSize);
    }

    /// <summary>
    /// Maps one catalog page and derives the next page number. The data array is non-nullable in the
    /// contract but null is tolerated, since the response comes off a network; an entry with no
    /// identity is dropped rather than listed blank, via ToServer.
    /// </summary>
    public static SolusPage<SolusServer> ToServerPage(SolusServersWire wire, int page)
    {
        // OfType drops the nulls ToServer returns, so a page can hold fewer servers than the wire
        // sent.
        var servers = (wire.Data ?? Array.Empty<SolusServerWire>())
            .Select(ToServer)
            .OfType<SolusServer>()
            .ToList();
        return new SolusPage<SolusServer>(servers, NextPage(wire.Links, page));
    }

    /// <summary>
    /// Maps one plan catalog page, keeping only visible plans with identities. The disk converts from
    /// gibibytes to bytes, and the plan's trimmed name becomes its display name.
    /// </summary>
    public static SolusPage<VirtualServerPlan> ToPlanPage(SolusPlansWire wire, int page)
    {
        var plans = (wire.Data ?? Array.Empty<SolusPlanWire>())
            .Where(plan => plan.Id is > 0 && plan.IsVisible != false)
            .Select(plan => new VirtualServerPlan(
                Name: SolusIds.Format(plan.Id!.Value),
                CpuCores: plan.Params?.Vcpu,
                MemoryBytes: plan.Params?.Ram,
                DiskBytes: plan.Params?.Disk is { } disk ? disk * BytesPerGib : null)
            {
                // What an operator entered as the plan's name, rendered verbatim with no casing or
                // word change; null when the wire name is absent so the id stands alone rather than
                // rendering an empty label.
                DisplayName = string.IsNullOrWhiteSpace(plan.Name) ? null : plan.Name.Trim(),
            })
            .ToList();
        return new SolusPage<VirtualServerPlan>(plans, NextPage(wire.Links, page));
    }

    /// <summary>
    /// Maps one OS image catalog page, keeping only visible images with identities. Each SolusVM
    /// image's visible versions are flattened into one adapter image apiece, titled by the image name
    /// and version and falling back to the version id.
    /// </summary>
    public static SolusPage<VirtualServerImage> ToImagePage(SolusOsImagesWire wire, int page)
    {
        var images = new List<VirtualServerImage>();
        foreach (var imageWire in (wire.Data ?? Array.Empty<SolusOsImageWire>()).Where(image => image.IsVisible != false))
        {
            // A hidden image skips all of its versions, even ones marked visible.
            foreach (var version in (imageWire.Versions ?? Array.Empty<SolusOsImageVersionWire>()).Where(version => version.Id is > 0 && version.IsVisible != false))
            {
                // Non-blank parts are joined by one space, e.g. "Name" and "1.0" give "Name 1.0".
                // When both parts are blank, the version id becomes the title.
                var title = string.Join(' ', new[] { imageWire.Name, version.Version }.Where(part => !string.IsNullOrWhiteSpace(part)));
                var id = SolusIds.Format(version.Id!.Value);
                images.Add(new VirtualServerImage(id, string.IsNullOrEmpty(title) ? id : title));
            }
        }

        return new SolusPage<VirtualServerImage>(images, NextPage(wire.Links, page));
    }

    /// <summary>
    /// Maps one location catalog page. A location's name and identity are mandatory; its available
    /// plans flatten into distinct plan id strings.
    /// </summary>
    public static SolusPage<VirtualServerLocation> ToLocationPage(SolusLocationsWire wire, int page)
    {
        var locations = (wire.Data ?? Array.Empty<SolusLocationWire>())
            .Where(location => location.Id is > 0 && !string.IsNullOrWhiteSpace(location.Name) && location.IsVisible != false)
            .Select(location => new VirtualServerLocation(
                Id: SolusIds.Format(location.Id!.Value),
                Name: location.Name ?? string.Empty)
            {
                AvailablePlans = (location.AvailablePlans ?? Array.Empty<SolusRefWire>())
                    .Where(plan => plan.Id is > 0)
                    .Select(plan => SolusIds.Format(plan.Id!.Value))
                    .Distinct(StringComparer.Ordinal)
                    .ToList(),
            })
            .ToList();
        return new SolusPage<VirtualServerLocation>(locations, NextPage(wire.Links, page));
    }

    private static int? NextPage(SolusLinksWire? links, int page)
    {
        // A missing or empty next link ends paging. At `int.MaxValue` paging also stops, so `page
        // + 1` cannot overflow.
        return string.IsNullOrEmpty(links?.Next) || page == int.MaxValue ? null : page + 1;
    }
}
