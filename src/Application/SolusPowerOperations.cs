using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application;

/// <summary>
/// The state changes on a linked SolusVM container — start, stop, a forced power-off,
/// a restart, and the two halves of a suspension, a suspension mark and holding the
/// container off.
/// </summary>
internal sealed class SolusPowerOperations
{
    private readonly ILogger _logger;
    private readonly ISolusMarks _marks;

    /// <summary>
    /// Creates the power operations.
    /// </summary>
    /// <param name="logger">Where operational events are recorded.</param>
    /// <param name="marks">The suspension marks.</param>
    public SolusPowerOperations(ILogger logger, ISolusMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    /// <summary>
    /// Starts the service's SolusVM container.
    /// </summary>
    /// <param name="api">The SolusVM API, on the wire or in tests.</param>
    /// <param name="service">The service being acted on.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The outcome of the call.</returns>
    public async Task<PanelActionResult> StartAsync(ISolusApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is not null)
        {
            return SolusServerAccess.ActionFor(loaded.Failure.Value);
        }

        var server = loaded.Value!;
        // Suspended services are refused before any status check, so even an already running
        // container reports Refused, not AlreadyDone.
        if (await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct))
        {
            return PanelActionResult.Refused(PanelRefusalReason.Suspended);
        }

        // A container still processing counts as not yet started and falls through to
        // RequireSettled.
        if (server.Status == SolusServerStatus.Started && !server.IsProcessing)
        {
            return PanelActionResult.AlreadyDone();
        }

        SolusServerAccess.RequireSettled(server);

        var started = await api.StartAsync(server.Id, ct);
        if (started.Failure is null)
        {
            _logger.LogInformation("SolusVM server of service {ServiceId} started.", service.ServiceId);
        }

        return SolusServerAccess.ActionFor(started, PanelActionResult.Done());
    }

    /// <summary>
    /// Stops the service's SolusVM container with an ordinary shutdown.
    /// </summary>
    /// <param name="api">The SolusVM API, on the wire or in tests.</param>
    /// <param name="service">The service being acted on.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The outcome of the call.</returns>
    public Task<PanelActionResult> StopAsync(ISolusApi api, PanelService service, CancellationToken ct)
        => StopCoreAsync(api, service, force: false, ct);

    /// <summary>
    /// Cuts the service's SolusVM container off with a power-off, skipping the
    /// operating system's own shutdown.
    /// </summary>
    /// <param name="api">The SolusVM API, on the wire or in tests.</param>
    /// <param name="service">The service being acted on.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The outcome of the call.</returns>
    public Task<PanelActionResult> PowerOffAsync(ISolusApi api, PanelService service, CancellationToken ct)
        => StopCoreAsync(api, service, force: true, ct);

    private async Task<PanelActionResult> StopCoreAsync(
        ISolusApi api,
        PanelService service,
        bool force,
        CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is not null)
        {
            return SolusServerAccess.ActionFor(loaded.Failure.Value);
        }

        var server = loaded.Value!;
        // The suspension mark is not checked here, so a suspended service can still be stopped or
        // powered off.
        if (server.Status == SolusServerStatus.Stopped && !server.IsProcessing)
        {
            return PanelActionResult.AlreadyDone();
        }

        SolusServerAccess.RequireSettled(server);

        var stopped = await api.StopAsync(server.Id, force, ct);
        if (stopped.Failure is null)
        {
            _logger.LogInformation(
                force
                    ? "SolusVM server of service {ServiceId} powered off."
                    : "SolusVM server of service {ServiceId} stopped.",
                service.ServiceId);
        }

        return SolusServerAccess.ActionFor(stopped, PanelActionResult.Done());
    }

    /// <summary>
    /// Restarts the service's SolusVM container. A container that is stopped is refused
    /// rather than started.
    /// </summary>
    /// <param name="api">The SolusVM API, on the wire or in tests.</param>
    /// <param name="service">The service being acted on.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The outcome of the call.</returns>
    public async Task<PanelActionResult> RebootAsync(ISolusApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is not null)
        {
            return SolusServerAccess.ActionFor(loaded.Failure.Value);
        }

        var server = loaded.Value!;
        // A suspension mark blocks a restart. Unlike start, there is no already-done case for
        // restart.
        if (await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct))
        {
            return PanelActionResult.Refused(PanelRefusalReason.Suspended);
        }

        // The settled check runs before the stopped check, so a container still processing reaches
        // RequireSettled even when its status reads Stopped.
        SolusServerAccess.RequireSettled(server);

        // A stopped container is refused rather than started, so a restart never brings a
        // container up.
        if (server.Status == SolusServerStatus.Stopped)
        {
            return PanelActionResult.Refused(PanelRefusalReason.ContainerStopped);
        }

        var restarted = await api.RestartAsync(server.Id, ct);
        if (restarted.Failure is null)
        {
            _logger.LogInformation("SolusVM server of service {ServiceId} restarted.", service.ServiceId);
        }

        return SolusServerAccess.ActionFor(restarted, PanelActionResult.Done());
    }

    /// <summary>
    /// Suspends the service: records the mark and first holds the container off when it
    /// was left running.
    /// </summary>
    /// <param name="api">The SolusVM API, on the wire or in tests.</param>
    /// <param name="service">The service being acted on.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The outcome of the call.</returns>
    public async Task<PanelActionResult> SuspendAsync(ISolusApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is not null)
        {
            return SolusServerAccess.ActionFor(loaded.Failure.Value);
        }

        var server = loaded.Value!;
        var changed = false;

        if (!await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct))
        {
            // The mark is recorded before the container is touched. Start and reboot refuse once
            // it is set, even if the power-off below fails.
            await _marks.SetAsync(server.Id, SolusMark.Suspended, present: true, ct);
            changed = true;
        }

        // The power-off is retried on every call while the container is not stopped and settled,
        // even when the mark was already set. A failed power-off returns at once but leaves the
        // mark recorded, so a retry only repeats the stop.
        if (server.Status != SolusServerStatus.Stopped || server.IsProcessing)
        {
            SolusServerAccess.RequireSettled(server);

            // A forced power-off is used so the guest's own shutdown cannot delay or block the
            // suspension.
            var stopped = await api.StopAsync(server.Id, force: true, ct);
            if (stopped.Failure is not null)
            {
                return SolusServerAccess.ActionFor(stopped.Failure.Value);
            }

            changed = true;
        }

        if (changed)
        {
            _logger.LogInformation("SolusVM server of service {ServiceId} suspended.", service.ServiceId);
        }

        // Done means the mark was newly set or a power-off was sent. AlreadyDone only when the
        // mark was already set and the container was stopped and settled.
        return changed ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
    }

    /// <summary>
    /// Lifts a suspension. The mark is the whole of it: the container is left for the
    /// client to start again rather than restarted here.
    /// </summary>
    /// <param name="api">The SolusVM API, on the wire or in tests.</param>
    /// <param name="service">The service being acted on.</param>
    /// <param name="ct">A token that cancels the call.</param>
    /// <returns>The outcome of the call.</returns>
    public async Task<PanelActionResult> UnsuspendAsync(ISolusApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is not null)
        {
            return SolusServerAccess.ActionFor(loaded.Failure.Value);
        }

        var server = loaded.Value!;
        // The server is still loaded first, so a load failure is reported even when no mark
        // exists.
        if (!await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        // Only the mark is cleared. No call reaches the container, so it stays off until the
        // client starts it.
        await _marks.SetAsync(server.Id, SolusMark.Suspended, present: false, ct);

        _logger.LogInformation("SolusVM server of service {ServiceId} unsuspended.", service.ServiceId);
        return PanelActionResult.Done();
    }
}
