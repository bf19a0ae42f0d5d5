using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application;

/// <summary>
/// The reads of a panel: one server's console and usage, the catalogue, the connection test and
/// the panel's server list. None of them changes anything.
/// </summary>
internal sealed class SolusReadOperations
{
    private readonly TimeProvider _time;
    private readonly ISolusMarks _marks;

    public SolusReadOperations(TimeProvider time, ISolusMarks marks)
    {
        _time = time;
        _marks = marks;
    }

    /// <summary>Opens a console on the service's server; a suspended service gets none.</summary>
    public async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        ISolusApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } loadFailure) return SolusServerAccess.ValueFor<VirtualServerConsole>(loadFailure);
        if (await _marks.IsSetAsync(loaded.Value.Id, SolusMark.Suspended, ct))
            return ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.ServiceSuspended);

        return await ValueOf(api.OpenConsoleAsync(loaded.Value.Id, ct));
    }

    /// <summary>The server's figures as read now; a suspended service reads as Suspended.</summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        ISolusApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await SolusServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } loadFailure) return SolusServerAccess.ValueFor<VirtualServerUsage>(loadFailure);

        var server = loaded.Value;
        var suspended = await _marks.IsSetAsync(server.Id, SolusMark.Suspended, ct);
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            _time.GetUtcNow(), server.PowerStateWhen(suspended), server.CpuPercent, server.MemoryBytes,
            server.DiskBytes, server.DiskUsedBytes, server.TrafficBytes));
    }

    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        ISolusApi api, CancellationToken ct) => ValueOf(api.ListImagesAsync(ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        ISolusApi api, CancellationToken ct) => ValueOf(api.ListPlansAsync(ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        ISolusApi api, CancellationToken ct) => ValueOf(api.ListLocationsAsync(ct));

    /// <summary>
    /// Reads the first page of servers, the cheapest read that needs the token. A rejected token
    /// fails authentication; a failure of the exchange itself answers as its kind.
    /// </summary>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(ISolusApi api, CancellationToken ct)
    {
        try
        {
            var answer = await api.ListServersAsync(1, ct);
            return answer.Failure switch
            {
                null => PanelConnectionTestResult.Connected(),
                SolusFailure.AccessDenied => PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed),
                _ => PanelConnectionTestResult.Failed(PanelConnectionOutcome.UnexpectedResponse),
            };
        }
        catch (SolusApiException exception)
        {
            return PanelConnectionTestResult.Failed(exception.Kind switch
            {
                SolusApiFailureKind.Unreachable => PanelConnectionOutcome.Unreachable,
                SolusApiFailureKind.TimedOut => PanelConnectionOutcome.TimedOut,
                SolusApiFailureKind.ServerError => PanelConnectionOutcome.ServerError,
                SolusApiFailureKind.RateLimited => PanelConnectionOutcome.RateLimited,
                _ => PanelConnectionOutcome.UnexpectedResponse,
            });
        }
    }

    /// <summary>
    /// One page of the panel's servers. The cursor is the page number in canonical spelling, and no
    /// cursor is the first page.
    /// </summary>
    public async Task<PanelAccountListResult> ListServersAsync(ISolusApi api, string? cursor, CancellationToken ct)
    {
        var page = 1;
        if (cursor is not null && !SolusIds.TryParse(cursor, out page))
            return PanelAccountListResult.Refused(PanelRefusalReason.InvalidCursor);

        var answer = await api.ListServersAsync(page, ct);
        if (answer.Failure is { } failure) return PanelAccountListResult.Refused(SolusServerAccess.ReasonFor(failure));

        var servers = answer.Value;
        return PanelAccountListResult.Page(
            servers.Items.Select(server => new PanelAccountEntry(server.Reference, server.Name)).ToList(),
            servers.NextPage is { } next ? SolusIds.Format(next) : null);
    }

    private static async Task<ValueResult<T, PanelRefusalReason>> ValueOf<T>(Task<SolusResult<T>> read)
        where T : class
    {
        var answer = await read;
        return answer.Failure is { } failure
            ? SolusServerAccess.ValueFor<T>(failure)
            : ValueResult<T, PanelRefusalReason>.Done(answer.Value);
    }
}
