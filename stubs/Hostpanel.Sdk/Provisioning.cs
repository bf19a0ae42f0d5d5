// Stand-in for the Hostpanel plug-in SDK, which can't be had here: only the members the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel a service lives on, as the host stores it.</summary>
public sealed record PanelServerConnection(string? Hostname, int? Port, bool UseSsl, string? ApiToken);

/// <summary>The host's service; ProvisioningRef is what the plug-in answered when it created it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

public sealed record PanelPackage(string Name);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

/// <summary>The host's HTTP transport; each client it makes is the plug-in's for one operation.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}

/// <summary>The answer to an action that returns no value.</summary>
public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult Pending() => new(PanelOutcome.Pending, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

/// <summary>What every provisioning plug-in answers to.</summary>
public interface IProvisioningPlugin
{
    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);
}
