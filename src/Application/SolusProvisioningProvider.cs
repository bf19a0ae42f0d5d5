/*
 * Exposes SolusVM virtual-server work (power, lifecycle, catalog reads, usage, console, connection
 * test and server listing) to the host panel through its plugin interfaces. Each public method
 * hands its server connection, a fallback result and a delegate to OnPanelAsync. OnPanelAsync
 * builds a SolusApiClient for that call when an endpoint can be derived from the connection, and
 * otherwise returns the fallback without calling the delegate. The three operation objects are
 * built once per provider and share a single mark store over the plugin store, so state they
 * record is visible to one another.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application;

/// <summary>
/// SolusVM virtual-server provider: a thin shell over transport + store + operations.
/// Resolves the per-server connection (or returns a typed failure) and dispatches to the
/// power/lifecycle/read operations.
/// </summary>
public sealed class SolusProvisioningProvider : ProvisioningProviderBase, IVirtualServerListPlugin,
    IVirtualServerPlugin, IProvisioningPlugin, IVirtualServerLocationPlugin, IVirtualServerPowerOffPlugin
{
    /// <summary>The registered server-module id; used as settings group and store namespace.</summary>
    public const string PluginId = "solusvm";

    /// <summary>
    /// Supplies a fresh underlying client for every API call that OnPanelAsync builds; the provider
    /// itself keeps no per-server client.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// The same time source goes to the read operations and to each API client, so both see one
    /// clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly SolusPowerOperations _power;
    private readonly SolusLifecycleOperations _lifecycle;
    private readonly SolusReadOperations _reads;

    /// <summary>
    /// Public entry point: delegates to the internal overload with TimeProvider.System as the
    /// clock.
    /// </summary>
    public SolusProvisioningProvider(
        IConfiguration configuration,
        ILogger<SolusProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>
    /// Builds the operation objects over one shared SolusMarkStore. The base constructor receives
    /// PluginId, which ties configuration lookups such as GetConfig to that id.
    /// </summary>
    internal SolusProvisioningProvider(
        IConfiguration configuration,
        ILogger<SolusProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
        // One mark store instance is shared so power, lifecycle and read operations work against
        // the same wrapped IPluginStore rather than separate wrappers.
        var marks = new SolusMarkStore(store);
        _power = new SolusPowerOperations(logger, marks);
        _lifecycle = new SolusLifecycleOperations(logger, marks);
        _reads = new SolusReadOperations(time, marks);
    }

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<VirtualServerInstance>(),
            api => _lifecycle.CreateAsync(
                api, context, context.LocationId?.Trim() ?? ConfiguredLocation(), ct));

    /// <inheritdoc />
    public Task<PanelActionResult> StartServerAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _power.StartAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> StopServerAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _power.StopAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> PowerOffServerAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _power.PowerOffAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> RebootServerAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _power.RebootAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> SuspendServerAsync(
        PanelSuspendContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _power.SuspendAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> UnsuspendServerAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _power.UnsuspendAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> TerminateServerAsync(
        PanelTerminateContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _lifecycle.TerminateAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<VirtualServerRootPassword>(),
            api => _lifecycle.RebuildAsync(api, context, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> ChangePlanAsync(
        PanelChangePackageContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), api => _lifecycle.ChangePlanAsync(api, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<VirtualServerRootPassword>(),
            api => _lifecycle.ResetRootPasswordAsync(api, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<VirtualServerConsole>(),
            api => _reads.ConsoleAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<VirtualServerUsage>(),
            api => _reads.UsageAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<IReadOnlyList<VirtualServerImage>>(),
            api => _reads.ListImagesAsync(api, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<IReadOnlyList<VirtualServerPlan>>(),
            api => _reads.ListPlansAsync(api, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, Denied<IReadOnlyList<VirtualServerLocation>>(),
            api => _reads.ListLocationsAsync(api, ct));

    /// <inheritdoc />
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed),
            api => _reads.TestConnectionAsync(api, ct));

    /// <inheritdoc />
    public Task<PanelAccountListResult> ListServersAsync(
        PanelListAccountsContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, PanelAccountListResult.Refused(PanelRefusalReason.NotConfigured),
            api => _reads.ListServersAsync(api, context.Cursor, ct));

    /// <summary>
    /// Fallback for action methods when the connection yields no endpoint: always a NotConfigured
    /// refusal.
    /// </summary>
    private static PanelActionResult DeniedAction()
    {
        return PanelActionResult.Refused(PanelRefusalReason.NotConfigured);
    }

    /// <summary>
    /// Generic counterpart of DeniedAction for value-returning methods; each call creates a new
    /// refused result of type T with reason NotConfigured.
    /// </summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>() where T : class
    {
        return ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.NotConfigured);
    }

    /// <summary>
    /// Reads the location setting through the base class and trims it; an unset value stays null.
    /// CreateServerAsync uses it only when the request's LocationId is null, so a LocationId of "
    /// eu1 " is sent as "eu1" and the setting is not read.
    /// </summary>
    private string? ConfiguredLocation()
    {
        return GetConfig(SolusConfigKeys.Location)?.Trim();
    }

    /// <summary>
    /// Shared gate for every public operation. The fallback is fixed by each caller: NotConfigured
    /// refusals for most methods, but an AuthenticationFailed outcome for the connection test.
    /// Since this method is not async, an exception thrown while building the endpoint or client,
    /// or thrown synchronously inside run, reaches the caller directly instead of being stored in
    /// the returned task.
    /// </summary>
    private Task<TResult> OnPanelAsync<TResult>(
        PanelServerConnection server, TResult unusable, Func<ISolusApi, Task<TResult>> run)
    {
        // A null endpoint means the connection cannot be used, so no client or transport call is
        // made and the fallback is returned as an already completed task.
        var endpoint = SolusEndpoint.TryCreate(server);
        // Otherwise a new SolusApiClient is built for this single call, from a freshly created
        // transport client, the endpoint, the shared clock, the base logger and the default
        // limits, and is passed to the operation delegate.
        return endpoint is null
            ? Task.FromResult(unusable)
            : run(new SolusApiClient(_transport.CreateClient(), endpoint, _time, Logger, SolusLimits.Default));
    }
}
