/*
 * Turns plugin requests into SolusVM REST calls through a shared SolusSender and shapes the
 * decoded answers into SolusResult values. Errors that SolusSender reports come back as failed
 * results. Answers that decode but lack an expected server, password or console address throw
 * SolusApiException instead. List operations go through ReadAllAsync, which follows page numbers
 * until the mapper reports no next page. Start, stop, delete and resize send the action and then
 * poll GetServerAsync through SolusWaiter until the server reaches the wanted state. Reinstall
 * polls the same way but throws if it runs out of time.
 */
using System.Net.Http;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;

/// <summary>
/// The SolusVM adapter implementing the port. It owns the paging and wait loops.
/// </summary>
internal sealed class SolusApiClient : ISolusApi
{
    /// <summary>
    /// Builds, sends and decodes every HTTP call this class makes; all public methods go through
    /// it.
    /// </summary>
    private readonly SolusSender _sender;
    private readonly SolusWaiter _waiter;
    /// <summary>
    /// Upper bound on pages ReadAllAsync will request in one listing, copied once from the limits
    /// at construction.
    /// </summary>
    private readonly int _maxPages;

    /// <summary>
    /// The same TimeProvider feeds both the sender and the waiter, so a test clock drives request
    /// timing and polling together.
    /// </summary>
    public SolusApiClient(
        HttpClient http,
        SolusEndpoint endpoint,
        TimeProvider time,
        ILogger logger,
        SolusLimits limits)
    {
        _sender = new SolusSender(http, endpoint, logger, limits, time);
        _waiter = new SolusWaiter(time);
        _maxPages = limits.MaxPages;
    }

    /// <summary>
    /// Single GET of one server; a decoded envelope whose data maps to no server throws rather than
    /// returning a failure.
    /// </summary>
    public async Task<SolusResult<SolusServer>> GetServerAsync(int id, CancellationToken ct)
    {
        var answer = await _sender
            .SendAsync<SolusServerEnvelopeWire>(SolusCall.Get(SolusOperations.GetServer, SolusPaths.Server(id)), ct)
            .ConfigureAwait(false);
        return answer.Failure is { } failure
            ? SolusResult<SolusServer>.Fail(failure)
            : SolusResult<SolusServer>.Accept(Required(SolusWireMapper.ToServer(answer.Value!.Data), SolusOperations.GetServer));
    }

    /// <summary>
    /// Reads every page of the search results, then keeps only servers whose name matches exactly
    /// under ordinal, case-sensitive comparison, so near matches the search returns are dropped.
    /// </summary>
    public async Task<SolusResult<IReadOnlyList<SolusServer>>> FindServersByNameAsync(string name, CancellationToken ct)
    {
        var answer = await ReadAllAsync<SolusServersWire, SolusServer>(
            SolusOperations.FindServers,
            SolusPaths.Servers,
            new[] { new KeyValuePair<string, string>(SolusQuery.Search, name) },
            SolusWireMapper.ToServerPage,
            ct).ConfigureAwait(false);
        // An empty list is a valid success when nothing matches exactly.
        return answer.Failure is { } failure
            ? SolusResult<IReadOnlyList<SolusServer>>.Fail(failure)
            : SolusResult<IReadOnlyList<SolusServer>>.Accept(
                answer.Value!.Where(server => string.Equals(server.Name, name, StringComparison.Ordinal)).ToList());
    }

    /// <summary>
    /// Reads only the requested page; the caller follows NextPage on the returned SolusPage itself.
    /// </summary>
    public async Task<SolusResult<SolusPage<SolusServer>>> ListServersAsync(int page, CancellationToken ct)
    {
        var answer = await _sender
            .SendAsync<SolusServersWire>(SolusCall.Get(SolusOperations.ListServers, SolusPaths.Servers, PageArgument(page)), ct)
            .ConfigureAwait(false);
        return answer.Failure is { } failure
            ? SolusResult<SolusPage<SolusServer>>.Fail(failure)
            : SolusResult<SolusPage<SolusServer>>.Accept(SolusWireMapper.ToServerPage(answer.Value!, page));
    }

    /// <summary>
    /// Duplicates are removed by name, keeping the first plan seen in page order; for example, two
    /// plans named "small" on pages 1 and 2 leave only the page 1 entry.
    /// </summary>
    public async Task<SolusResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(CancellationToken ct)
    {
        var answer = await ReadAllAsync<SolusPlansWire, VirtualServerPlan>(
            SolusOperations.ListPlans,
            SolusPaths.Plans,
            Array.Empty<KeyValuePair<string, string>>(),
            SolusWireMapper.ToPlanPage,
            ct).ConfigureAwait(false);
        return answer.Failure is { } failure
            ? SolusResult<IReadOnlyList<VirtualServerPlan>>.Fail(failure)
            : SolusResult<IReadOnlyList<VirtualServerPlan>>.Accept(
                answer.Value!.DistinctBy(plan => plan.Name).ToList());
    }

    /// <summary>
    /// Images are de-duplicated by Id rather than by name, again keeping the first occurrence.
    /// </summary>
    public async Task<SolusResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct)
    {
        var answer = await ReadAllAsync<SolusOsImagesWire, VirtualServerImage>(
            SolusOperations.ListImages,
            SolusPaths.OsImages,
            Array.Empty<KeyValuePair<string, string>>(),
            SolusWireMapper.ToImagePage,
            ct).ConfigureAwait(false);
        return answer.Failure is { } failure
            ? SolusResult<IReadOnlyList<VirtualServerImage>>.Fail(failure)
            : SolusResult<IReadOnlyList<VirtualServerImage>>.Accept(
                answer.Value!.DistinctBy(image => image.Id).ToList());
    }

    /// <summary>
    /// Locations are de-duplicated by Id, keeping the first occurrence across pages.
    /// </summary>
    public async Task<SolusResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct)
    {
        var answer = await ReadAllAsync<SolusLocationsWire, VirtualServerLocation>(
            SolusOperations.ListLocations,
            SolusPaths.Locations,
            Array.Empty<KeyValuePair<string, string>>(),
            SolusWireMapper.ToLocationPage,
            ct).ConfigureAwait(false);
        return answer.Failure is { } failure
            ? SolusResult<IReadOnlyList<VirtualServerLocation>>.Fail(failure)
            : SolusResult<IReadOnlyList<VirtualServerLocation>>.Accept(
                answer.Value!.DistinctBy(location => location.Id).ToList());
    }

    /// <summary>
    /// The request body carries the service id only after it passes through SolusServiceMarker.For,
    /// not as the raw value.
    /// </summary>
    public async Task<SolusResult<SolusServer>> CreateServerAsync(SolusNewServer server, CancellationToken ct)
    {
        var wire = new SolusCreateServerWire(
            server.Name,
            SolusServiceMarker.For(server.ServiceId),
            server.Password,
            server.PlanId,
            server.LocationId,
            server.OsVersionId,
            server.UserData);
        var answer = await _sender
            .SendAsync<SolusServerEnvelopeWire>(SolusCall.Post(SolusOperations.CreateServer, SolusPaths.Servers, wire), ct)
            .ConfigureAwait(false);
        return answer.Failure is { } failure
            ? SolusResult<SolusServer>.Fail(failure)
            : SolusResult<SolusServer>.Accept(Required(SolusWireMapper.ToServer(answer.Value!.Data), SolusOperations.CreateServer));
    }

    /// <summary>
    /// Completes once the polled server reports Started and is no longer processing; a failed send
    /// returns at once without polling.
    /// </summary>
    public async Task<SolusResult> StartAsync(int id, CancellationToken ct)
    {
        var accepted = await _sender.SendAsync(SolusCall.Post(SolusOperations.Start, SolusPaths.ServerAction(id, SolusPaths.Start)), ct).ConfigureAwait(false);
        return await SettleAsync(accepted, id, server => server?.Status == SolusServerStatus.Started && !server.IsProcessing, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The force flag travels in the body; success means the server shows Stopped and is not
    /// processing.
    /// </summary>
    public async Task<SolusResult> StopAsync(int id, bool force, CancellationToken ct)
    {
        var accepted = await _sender
            .SendAsync(SolusCall.Post(SolusOperations.Stop, SolusPaths.ServerAction(id, SolusPaths.Stop), new SolusStopWire(force)), ct)
            .ConfigureAwait(false);
        return await SettleAsync(accepted, id, server => server?.Status == SolusServerStatus.Stopped && !server.IsProcessing, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the sender's result directly, with no polling for the server's state afterwards.
    /// </summary>
    public Task<SolusResult> RestartAsync(int id, CancellationToken ct) => _sender.SendAsync(
        SolusCall.Post(SolusOperations.Restart, SolusPaths.ServerAction(id, SolusPaths.Restart), new SolusStopWire(false)), ct);

    /// <summary>
    /// Counts as finished only when the wait predicate is handed a null server.
    /// </summary>
    public async Task<SolusResult> DeleteServerAsync(int id, CancellationToken ct)
    {
        var accepted = await _sender.SendAsync(SolusCall.Delete(SolusOperations.DeleteServer, SolusPaths.Server(id)), ct).ConfigureAwait(false);
        return await SettleAsync(accepted, id, server => server is null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Done when the server is present, settled and reports the requested plan id, so a settled
    /// server still on its old plan keeps the wait going.
    /// </summary>
    public async Task<SolusResult> ResizeAsync(int id, int planId, CancellationToken ct)
    {
        var accepted = await _sender
            .SendAsync(SolusCall.Post(SolusOperations.Resize, SolusPaths.ServerAction(id, SolusPaths.Resize), new SolusResizeWire(planId, true)), ct)
            .ConfigureAwait(false);
        return await SettleAsync(
            accepted,
            id,
            server => server is not null && server.IsSettled && server.PlanId == planId,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses ReinstallWait instead of ChangeWait. Running out of time throws SolusApiException with
    /// kind Unsettled, while the other actions return SolusFailure.Unfinished.
    /// </summary>
    public async Task<SolusResult> ReinstallAsync(int id, int osVersionId, string? userData, CancellationToken ct)
    {
        var accepted = await _sender
            .SendAsync(SolusCall.Post(SolusOperations.Reinstall, SolusPaths.ServerAction(id, SolusPaths.Reinstall),
                new SolusReinstallWire(osVersionId, userData)), ct).ConfigureAwait(false);
        // A rejected request is passed back unchanged and nothing is polled.
        if (accepted.Failure is not null)
        {
            return accepted;
        }

        var settled = await _waiter
            .UntilAsync(token => GetServerAsync(id, token), server => server is not null && server.IsSettled,
                SolusPolling.ReinstallWait, ct).ConfigureAwait(false);
        return settled
            ? SolusResult.Accept()
            : throw new SolusApiException(SolusApiFailureKind.Unsettled, SolusOperations.Reinstall, "the reinstall did not end in time");
    }

    /// <summary>
    /// A null data block and an empty password both throw Unexpected; only a non-empty password is
    /// accepted.
    /// </summary>
    public async Task<SolusResult<VirtualServerRootPassword>> ResetPasswordAsync(int id, CancellationToken ct)
    {
        var answer = await _sender.SendAsync<SolusPasswordEnvelopeWire>(SolusCall.Post(
            SolusOperations.ResetPassword, SolusPaths.ServerAction(id, SolusPaths.ResetPassword),
            new SolusResetPasswordWire(false)), ct).ConfigureAwait(false);
        if (answer.Failure is { } failure)
        {
            return SolusResult<VirtualServerRootPassword>.Fail(failure);
        }

        var next = answer.Value!.Data?.Password;
        return string.IsNullOrEmpty(next)
            ? throw new SolusApiException(SolusApiFailureKind.Unexpected, SolusOperations.ResetPassword, "the answer holds no password")
            : SolusResult<VirtualServerRootPassword>.Accept(new VirtualServerRootPassword(next));
    }

    /// <summary>
    /// A missing or empty console URL throws Unexpected instead of returning a failed result.
    /// </summary>
    public async Task<SolusResult<VirtualServerConsole>> OpenConsoleAsync(int id, CancellationToken ct)
    {
        var answer = await _sender.SendAsync<SolusConsoleEnvelopeWire>(
            SolusCall.Post(SolusOperations.OpenConsole, SolusPaths.ServerAction(id, SolusPaths.Console)), ct).ConfigureAwait(false);
        if (answer.Failure is { } failure)
        {
            return SolusResult<VirtualServerConsole>.Fail(failure);
        }

        var url = answer.Value.Data?.Url;
        return string.IsNullOrEmpty(url)
            ? throw new SolusApiException(SolusApiFailureKind.Unexpected, SolusOperations.OpenConsole, "the answer holds no address")
            : SolusResult<VirtualServerConsole>.Accept(new VirtualServerConsole(url));
    }

    /// <summary>
    /// The page number is formatted through SolusIds.Format so every paged call encodes it the same
    /// way.
    /// </summary>
    private static KeyValuePair<string, string> PageArgument(int page) =>
        new(SolusQuery.Page, SolusIds.Format(page));

    /// <summary>
    /// Turns a mapper result of null into an Unexpected exception tagged with the calling
    /// operation.
    /// </summary>
    private static SolusServer Required(SolusServer? server, string operation) =>
        server ?? throw new SolusApiException(SolusApiFailureKind.Unexpected, operation, "the answer holds no server");

    /// <summary>
    /// Shared tail for action methods. A send failure short-circuits. Otherwise the waiter
    /// repeatedly loads the server and applies the reached predicate until it holds or ChangeWait
    /// expires. Expiry yields SolusFailure.Unfinished.
    /// </summary>
    private async Task<SolusResult> SettleAsync(
        SolusResult sent,
        int id,
        Func<SolusServer?, bool> reached,
        CancellationToken ct)
    {
        if (sent.Failure is not null)
        {
            return sent;
        }

        var settled = await _waiter.UntilAsync(
            token => GetServerAsync(id, token), reached, SolusPolling.ChangeWait, ct).ConfigureAwait(false);
        return settled ? SolusResult.Accept() : SolusResult.Fail(SolusFailure.Unfinished);
    }

    /// <summary>
    /// Generic pager: each page is fetched with the caller's query plus a page argument, mapped
    /// with its page number, and appended in order.
    /// </summary>
    private async Task<SolusResult<IReadOnlyList<TItem>>> ReadAllAsync<TWire, TItem>(
        string operation,
        string path,
        IReadOnlyList<KeyValuePair<string, string>> query,
        Func<TWire, int, SolusPage<TItem>> map,
        CancellationToken ct)
        where TWire : class
    {
        var items = new List<TItem>();
        // Page numbering starts at 1; a null NextPage from the mapper ends the loop.
        int? next = 1;
        var read = 0;
        while (next is { } page)
        {
            // Checked before each request. With _maxPages of 3, pages 1 to 3 are read, and if page
            // 3 still reports a next page the fourth pass throws without sending. A limit of 0
            // throws before any request.
            if (read >= _maxPages)
            {
                throw new SolusApiException(
                    SolusApiFailureKind.Unexpected, operation, "the listing has more pages than the plugin reads");
            }

            // The collection expression copies the caller's query and appends the page argument,
            // so the caller's list is never changed.
            var answer = await _sender
                .SendAsync<TWire>(SolusCall.Get(operation, path, [.. query, PageArgument(page)]), ct)
                .ConfigureAwait(false);
            // A failure on any page discards everything collected so far and returns only that
            // failure.
            if (answer.Failure is { } failure)
            {
                return SolusResult<IReadOnlyList<TItem>>.Fail(failure);
            }

            // The mapper receives the page number it was asked for, so it can compute NextPage
            // relative to it.
            var values = map(answer.Value!, page);
            items.AddRange(values.Items);
            next = values.NextPage;
            read++;
        }

        return SolusResult<IReadOnlyList<TItem>>.Accept(items);
    }
}
