using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application;

/// <summary>
/// What every operation on one service's server shares: loading the server the service refers to,
/// and answering a panel failure in the SDK's terms.
/// </summary>
internal static class SolusServerAccess
{
    /// <summary>
    /// Loads the server the service's reference names. A reference that is no panel id reads as
    /// NotFound, since no server can carry it.
    /// </summary>
    public static Task<SolusResult<SolusServer>> LoadAsync(ISolusApi api, PanelService service, CancellationToken ct) =>
        SolusIds.TryParse(service.ProvisioningRef, out var id)
            ? api.GetServerAsync(id, ct)
            : Task.FromResult(SolusResult<SolusServer>.Fail(SolusFailure.NotFound));

    /// <summary>A change still running is pending; every other failure is refused.</summary>
    public static PanelActionResult ActionFor(SolusFailure failure) =>
        failure == SolusFailure.Unfinished ? PanelActionResult.Pending() : PanelActionResult.Refused(ReasonFor(failure));

    /// <summary>The failure of a call as its action's result, or <paramref name="success"/> when it has none.</summary>
    public static PanelActionResult ActionFor(SolusResult result, PanelActionResult success) =>
        result.Failure is { } failure ? ActionFor(failure) : success;

    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(SolusFailure failure) where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(ReasonFor(failure));

    /// <summary>A missing server is refused as such; the rest go through <see cref="SolusErrors.ToRefusal"/>.</summary>
    public static PanelRefusalReason ReasonFor(SolusFailure failure) =>
        failure == SolusFailure.NotFound ? PanelRefusalReason.ServerNotFound : failure.ToRefusal();

    /// <summary>Refuses to act on a server SolusVM is still busy with.</summary>
    public static void RequireSettled(SolusServer server)
    {
        if (!server.IsSettled)
        {
            throw new SolusApiException(SolusApiFailureKind.Unsettled, "the server is busy with another task");
        }
    }
}
