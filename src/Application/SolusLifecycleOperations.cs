/*
 * Carries out Hostpanel lifecycle requests (create, terminate, rebuild, plan change and root
 * password reset) against a SolusVM API passed into each call, and turns SolusVM failures into
 * refusals or action results. Each method checks its inputs locally first, then loads or looks up
 * the server, and reads SolusVM's plan or image list where needed before it sends the one call
 * that changes the server. The marks store holds state between calls. A Suspended mark blocks
 * rebuild, plan change and password reset. A Reinstalling mark is set before a reinstall is sent
 * and cleared once the password has been reset, so an interrupted rebuild picks up at the reset.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application;

/// <summary>
/// Turns one validated request from Hostpanel into the matching SolusVM call. A create first asks
/// SolusVM for servers that already carry the requested name and returns the one an earlier attempt
/// for the same service made, so a retried request never creates the server twice; a rebuild whose
/// reinstall was already sent is not sent again and only has its root password reset.
/// </summary>
internal sealed class SolusLifecycleOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Flags keyed by SolusVM server id. Suspended and Reinstalling are read here, and Reinstalling
    /// is also written, so its value carries over from one request to the next.
    /// </summary>
    private readonly ISolusMarks _marks;

    public SolusLifecycleOperations(ILogger logger, ISolusMarks marks) =>
        (_logger, _marks) = (logger, marks);

    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        ISolusApi api, VirtualServerCreateContext context, string location, CancellationToken ct)
    {
        // Every input check runs before any SolusVM call, so a malformed request causes no API
        // traffic; for example, a plan name that does not parse as an id is refused as
        // PackageNotResolvable at once.
        if (!SolusNames.IsValid(context.Name)) return Refused(PanelRefusalReason.Unknown);
        if (!SolusIds.TryParse(context.Plan.Name, out var planId)) return Refused(PanelRefusalReason.PackageNotResolvable);
        if (!SolusIds.TryParse(context.ImageId, out var osVersionId)) return Refused(PanelRefusalReason.ImageNotResolvable);
        if (string.IsNullOrEmpty(context.RootPassword)) return Refused(PanelRefusalReason.InvalidRootPassword);
        if (!SolusIds.TryParse(location, out var locationId)) return Refused(PanelRefusalReason.LocationNotResolvable);
        var key = context.SshPublicKey;
        if (key is not null && !SolusUserData.IsValidKey(key)) return Refused(PanelRefusalReason.LocationNotResolvable);

        // The name lookup comes before the plan and image checks, so a retry still finds its own
        // server even if its plan or image has since left SolusVM's lists.
        var holders = await api.FindServersByNameAsync(context.Name, ct);
        if (holders.Failure is { } nameFailure) return Refused(nameFailure.ToRefusal());
        if (holders.Value.Count > 0) return EarlierAttempt(holders.Value, context.Service.ServiceId);

        var plans = await api.ListPlansAsync(ct);
        if (plans.Failure is { } planFailure) return Refused(planFailure.ToRefusal());
        // A plan name that parses as an id does not prove the plan exists. This compares the name
        // text with SolusVM's list, while the parsed planId is what gets sent.
        if (!plans.Value.Any(plan => plan.Name == context.Plan.Name))
            return Refused(PanelRefusalReason.PackageNotResolvable);

        var images = await api.ListImagesAsync(ct);
        if (images.Failure is { } imageFailure) return Refused(imageFailure.ToRefusal());
        if (!images.Value.Any(image => image.Id == context.ImageId))
            return Refused(PanelRefusalReason.ImageNotResolvable);

        var created = await api.CreateServerAsync(
            new SolusNewServer(context.Name, planId, locationId, osVersionId, context.RootPassword,
                context.Service.ServiceId, SolusUserData.For(context.SshPublicKey)), ct);
        if (created.Failure is { } createFailure) return Refused(createFailure.ToRefusal());

        _logger.LogInformation("SolusVM server created for service {ServiceId}.", context.Service.ServiceId);
        var server = created.Value;
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(
            new VirtualServerInstance(server.Reference, server.Ipv4Address, server.Ipv6Address, null));
    }

    public async Task<PanelActionResult> TerminateAsync(ISolusApi api, PanelService service, CancellationToken ct)
    {
        // A provisioning reference that does not parse as an id cannot address any SolusVM server,
        // so the request counts as already done instead of failing.
        if (!SolusIds.TryParse(service.ProvisioningRef, out var id)) return PanelActionResult.AlreadyDone();
        var current = await api.GetServerAsync(id, ct);
        // A server that is already gone still has its marks cleared, so no flag is left behind for
        // that id.
        if (current.Failure == SolusFailure.NotFound)
        {
            await _marks.ClearAsync(id, ct);
            return PanelActionResult.AlreadyDone();
        }

        if (current.Failure is { } failure) return SolusServerAccess.ActionFor(failure);
        // A server still busy with an earlier task is not deleted now; Pending lets the caller try
        // again later.
        if (current.Value.IsProcessing) return PanelActionResult.Pending();

        var deleted = await api.DeleteServerAsync(id, ct);
        // The server can vanish between the lookup and the delete, and that case is handled like
        // the earlier NotFound.
        if (deleted.Failure == SolusFailure.NotFound)
        {
            await _marks.ClearAsync(id, ct);
            return PanelActionResult.AlreadyDone();
        }

        if (deleted.Failure is { } deleteFailure) return SolusServerAccess.ActionFor(deleteFailure);

        // Marks are cleared only after a successful delete. On any other failure they stay, so a
        // retried terminate still sees them.
        await _marks.ClearAsync(id, ct);
        _logger.LogInformation("SolusVM server of service {ServiceId} deleted.", service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        ISolusApi api, VirtualServerRebuildContext context, CancellationToken ct)
    {
        // The server is resolved first because both the marks and the reinstall are keyed by its
        // server id.
        var loaded = await SolusServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure) return SolusServerAccess.ValueFor<VirtualServerRootPassword>(loadFailure);

        var server = loaded.Value;
        // Suspension is checked before the Reinstalling mark, so a suspended service is refused
        // even while a reinstall is pending.
        if (await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.ServiceSuspended);
        // A set mark means an earlier rebuild sent the reinstall but did not finish the password
        // reset. This path skips the image parsing, the key and image checks and the reinstall, so
        // the image in this request is never looked at, and it only repeats the reset.
        if (await _marks.IsSetAsync(server.Id, SolusMark.Reinstalling, ct))
        {
            SolusServerAccess.RequireSettled(server);
            _logger.LogWarning(
                "SolusVM reinstall of service {ServiceId} was sent earlier and is not sent again.",
                context.Service.ServiceId);
            return await ResetAfterReinstallAsync(api, server.Id, context.Service.ServiceId, ct);
        }

        if (!SolusIds.TryParse(context.ImageId, out var osVersionId))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.ImageNotResolvable);
        var key = context.SshPublicKey;
        if (key is not null && !SolusUserData.IsValidKey(key))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.LocationNotResolvable);

        SolusServerAccess.RequireSettled(server);

        var images = await api.ListImagesAsync(ct);
        if (images.Failure is { } imageFailure) return SolusServerAccess.ValueFor<VirtualServerRootPassword>(imageFailure);
        if (!images.Value.Any(image => image.Id == context.ImageId))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.ImageNotResolvable);

        // The mark is written before the reinstall call. If the process stops after SolusVM
        // accepted the reinstall, the next rebuild sees the mark and does not reinstall again.
        await _marks.SetAsync(server.Id, SolusMark.Reinstalling, true, ct);
        var reinstalled = await api.ReinstallAsync(server.Id, osVersionId,
            SolusUserData.For(context.SshPublicKey), ct);
        if (reinstalled.Failure is { } reinstallFailure)
        {
            // On a reported failure the mark is removed, so a retry sends the reinstall again.
            await _marks.SetAsync(server.Id, SolusMark.Reinstalling, false, ct);
            return SolusServerAccess.ValueFor<VirtualServerRootPassword>(reinstallFailure);
        }

        _logger.LogInformation("SolusVM server of service {ServiceId} reinstalled.", context.Service.ServiceId);
        return await ResetAfterReinstallAsync(api, server.Id, context.Service.ServiceId, ct);
    }

    public async Task<PanelActionResult> ChangePlanAsync(ISolusApi api, PanelChangePackageContext context,
        CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure) return SolusServerAccess.ActionFor(loadFailure);

        var server = loaded.Value;
        if (await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct)) return PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
        // As in CreateAsync, the package name must parse as the numeric SolusVM plan id.
        if (!SolusIds.TryParse(context.Package.Name, out var planId))
            return PanelActionResult.Refused(PanelRefusalReason.PackageNotResolvable);
        // When the server is already on the requested plan, no resize is sent. A settled server
        // reports AlreadyDone and a busy one reports Pending; for example, PlanId 4 with package
        // "4" never reaches ResizeAsync.
        if (server.PlanId == planId) return server.IsSettled ? PanelActionResult.AlreadyDone() : PanelActionResult.Pending();

        var plans = await api.ListPlansAsync(ct);
        if (plans.Failure is { } planFailure) return SolusServerAccess.ActionFor(planFailure);
        if (!plans.Value.Any(plan => plan.Name == context.Package.Name))
            return PanelActionResult.Refused(PanelRefusalReason.PackageNotResolvable);

        SolusServerAccess.RequireSettled(server);
        var resized = await api.ResizeAsync(server.Id, planId, ct);
        if (resized.Failure is null)
            _logger.LogInformation("SolusVM server of service {ServiceId} moved to another plan.",
                context.Service.ServiceId);
        // Done is the result handed to ActionFor for the success case.
        return SolusServerAccess.ActionFor(resized, PanelActionResult.Done());
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        ISolusApi api, PanelChangePasswordContext context, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure) return SolusServerAccess.ValueFor<VirtualServerRootPassword>(loadFailure);
        if (await _marks.IsSetAsync(loaded.Value.Id, SolusMark.Suspended, ct))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.ServiceSuspended);

        SolusServerAccess.RequireSettled(loaded.Value);
        // The new root password is taken from SolusVM's reset reply and returned as it is.
        var reset = await api.ResetPasswordAsync(loaded.Value.Id, ct);
        if (reset.Failure is { } failure) return SolusServerAccess.ValueFor<VirtualServerRootPassword>(failure);

        _logger.LogInformation("SolusVM root password of service {ServiceId} reset.", context.Service.ServiceId);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(reset.Value);
    }

    /// <summary>
    /// Shared last step of a rebuild, whether the reinstall was sent just now or by an earlier
    /// attempt.
    /// </summary>
    private async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetAfterReinstallAsync(
        ISolusApi api, int id, int serviceId, CancellationToken ct)
    {
        var reset = await api.ResetPasswordAsync(id, ct);
        if (reset.Failure is { } failure) return SolusServerAccess.ValueFor<VirtualServerRootPassword>(failure);

        // The Reinstalling mark is cleared only after the reset succeeds. If the reset fails the
        // mark stays, and the next rebuild retries only the reset.
        await _marks.SetAsync(id, SolusMark.Reinstalling, false, ct);
        _logger.LogInformation("SolusVM root password of service {ServiceId} reset after the reinstall.", serviceId);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(reset.Value);
    }

    /// <summary>
    /// Used by CreateAsync and EarlierAttempt, whose results carry a VirtualServerInstance.
    /// </summary>
    private static ValueResult<VirtualServerInstance, PanelRefusalReason> Refused(PanelRefusalReason reason) =>
        ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(reason);

    /// <summary>
    /// A server with the requested name that belongs to this service was made by an earlier attempt
    /// and is returned as already done; one that belongs to someone else is refused.
    /// </summary>
    private static ValueResult<VirtualServerInstance, PanelRefusalReason> EarlierAttempt(
        IReadOnlyList<SolusServer> holders, int serviceId)
    {
        // Only the first owned match is returned, so when several servers share the name, the
        // order of SolusVM's list decides which one.
        var owned = holders.FirstOrDefault(holder => SolusServiceMarker.IsOwnedBy(holder.Description, serviceId));
        if (owned is not null)
        {
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(
                new VirtualServerInstance(owned.Reference, owned.Ipv4Address, owned.Ipv6Address, null));
        }

        // Here the name is held only by servers not owned by this service.
        return Refused(PanelRefusalReason.Unknown);
    }
}
