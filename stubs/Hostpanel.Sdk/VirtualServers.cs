// Stand-in for the Hostpanel plug-in SDK, which can't be had here: only the members the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

/// <summary>A plan; Name is the key the panel knows it by.</summary>
public sealed record VirtualServerPlan(string Name, int? CpuCores, long? MemoryBytes, long? DiskBytes)
{
    public string? DisplayName { get; init; }
}

public sealed record VirtualServerImage(string Id, string Name);

public sealed record VirtualServerLocation(string Id, string Name)
{
    public IReadOnlyList<string> AvailablePlans { get; init; } = [];
}

public sealed record VirtualServerRootPassword(string Password);

public sealed record VirtualServerInstance(
    string ProvisioningRef, string? Ipv4Address, string? Ipv6Address, VirtualServerRootPassword? RootPassword);

public sealed record VirtualServerConsole(string Url);

public sealed record VirtualServerUsage(
    DateTimeOffset ReadAt,
    VirtualServerPowerState? PowerState,
    double? CpuPercent,
    long? MemoryBytes,
    long? DiskBytes,
    long? DiskUsedBytes,
    long? TrafficBytes);

public sealed record VirtualServerCreateContext(
    PanelServerConnection Server,
    PanelService Service,
    string Name,
    VirtualServerPlan Plan,
    string ImageId,
    string RootPassword,
    string? LocationId,
    string? SshPublicKey);

public sealed record VirtualServerRebuildContext(
    PanelServerConnection Server, PanelService Service, string ImageId, string? SshPublicKey);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

public interface IVirtualServerPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct);
}

public interface IVirtualServerListPlugin
{
    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);
}

public interface IVirtualServerLocationPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct);
}

public interface IVirtualServerPowerOffPlugin
{
    Task<PanelActionResult> PowerOffServerAsync(PanelAccountContext context, CancellationToken ct);
}
