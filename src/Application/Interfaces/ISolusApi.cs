using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;

/// <summary>
/// Everything the SolusVM API can do, in terms this layer's domain uses. The concrete
/// implementation lives in <c>Infrastructure</c>, which is what carries <c>System.Net.Http</c>;
/// keeping the contract here lets the provider sit in <c>Application</c> without depending
/// on the transport that happens to be installed.
/// </summary>
public interface ISolusApi
{
    // --- Servers ---

    Task<SolusResult<SolusServer>> GetServerAsync(int id, CancellationToken ct);

    /// <summary>
    /// Returns a list because a name can match no server or several, so callers must handle both.
    /// </summary>
    Task<SolusResult<IReadOnlyList<SolusServer>>> FindServersByNameAsync(string name,
        CancellationToken ct);

    /// <summary>
    /// Returns a single page, so a caller wanting every server has to request successive pages.
    /// </summary>
    Task<SolusResult<SolusPage<SolusServer>>> ListServersAsync(int page, CancellationToken ct);

    // --- Catalogue ---

    Task<SolusResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(CancellationToken ct);

    Task<SolusResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct);

    Task<SolusResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct);

    // --- Lifecycle ---

    Task<SolusResult<SolusServer>> CreateServerAsync(SolusNewServer server, CancellationToken ct);

    Task<SolusResult> StartAsync(int id, CancellationToken ct);

    /// <param name="force">Whether the stop is forced.</param>
    Task<SolusResult> StopAsync(int id, bool force, CancellationToken ct);

    Task<SolusResult> RestartAsync(int id, CancellationToken ct);

    Task<SolusResult> DeleteServerAsync(int id, CancellationToken ct);

    /// <summary>
    /// Takes a plan id rather than a plan, so the caller resolves the target plan first.
    /// </summary>
    Task<SolusResult> ResizeAsync(int id, int planId, CancellationToken ct);

    /// <summary>
    /// The reinstall needs an OS version id and user data, both supplied by the caller.
    /// </summary>
    Task<SolusResult> ReinstallAsync(int id, int osVersionId, string userData, CancellationToken ct);

    Task<SolusResult<VirtualServerRootPassword>> ResetPasswordAsync(int id, CancellationToken ct);

    /// <summary>
    /// Opens a VNC console on the server and answers where it is reached.
    /// </summary>
    Task<SolusResult<VirtualServerConsole>> OpenConsoleAsync(int id, CancellationToken ct);
}
