using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>
///     A virtual server as the provider describes it.
/// </summary>
/// <remarks>
///     Memory, disk and traffic are byte counts.
/// </remarks>
public sealed record SolusServer(
    int Id,
    string Name,
    string Description,
    SolusServerStatus Status,
    bool IsProcessing,
    int? PlanId,
    string? Ipv4Address,
    string? Ipv6Address,
    long? MemoryBytes,
    long? DiskBytes,
    double? CpuPercent,
    long? TrafficBytes,
    long? DiskUsedBytes)
{
    /// <summary>
    ///     The reference the provider itself knows the server by. It is not our own service ID,
    ///     which the provider never sees.
    /// </summary>
    public string Reference => SolusIds.Format(Id);

    /// <summary>
    ///     Whether SolusVM is finished with the server: it is not processing, and its status is
    ///     either started or stopped.
    /// </summary>
    public bool IsSettled => !IsProcessing && Status is SolusServerStatus.Started or SolusServerStatus.Stopped;

    /// <summary>
    ///     The power state the provider declares -- or <c>null</c> when it declares none, which
    ///     a host must not read as "off".
    /// </summary>
    public VirtualServerPowerState? PowerStateWhen(bool suspended)
    {
        // Suspension is checked before the status word, so a suspended server reports Suspended
        // even while SolusVM says started.
        if (suspended)
        {
            return VirtualServerPowerState.Suspended;
        }

        // Only started and stopped map to a state; processing, not exist, unavailable and unknown
        // give null rather than Off.
        return Status switch
        {
            SolusServerStatus.Started => VirtualServerPowerState.Running,
            SolusServerStatus.Stopped => VirtualServerPowerState.Off,
            _ => null,
        };
    }
}
