/*
 * Checks the rules the provider applies around its panel calls. These cover what it refuses before
 * sending anything, which marks in its Store it keeps or clears, and how it treats servers the
 * panel has not yet settled. Some tests use the shared StandIn panel; others give Host a FakePanel
 * whose Answering callback returns one chosen status and body for each request. That lets failures
 * and in-progress servers be produced on demand. host.Transport.Requests records every request
 * sent, and the tests use it to prove that nothing went out, or only reads.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Tests;

/// <summary>The rules the provider's operations rest on, through the provider.</summary>
[Collection(StandInCollection.Name)]
public sealed class OperationRuleTests(StandIn standIn)
{
    /// <summary>
    /// This connection passes every check the provider makes: a hostname, a null port, SSL on and a
    /// token. It pairs with the FakePanel answers below.
    /// </summary>
    private static readonly PanelServerConnection Panel = new("panel.example", null, true, "token");

    /// <summary>
    /// Each row spoils one part of the order. A name with an uppercase letter and an underscore is
    /// refused as Unknown. Plan "01" with its leading zero, and plan "4", which is not listed, are
    /// PackageNotResolvable. Image "x" and image "31" are ImageNotResolvable, an empty password is
    /// InvalidRootPassword, and a blank location is LocationNotResolvable.
    /// </summary>
    [Theory]
    [InlineData("Web_1", "1", "11", "Secret-1", "1", null, PanelRefusalReason.Unknown)]
    [InlineData("web", "01", "11", "Secret-1", "1", null, PanelRefusalReason.PackageNotResolvable)]
    [InlineData("web", "4", "11", "Secret-1", "1", null, PanelRefusalReason.PackageNotResolvable)]
    [InlineData("web", "1", "x", "Secret-1", "1", null, PanelRefusalReason.ImageNotResolvable)]
    [InlineData("web", "1", "31", "Secret-1", "1", null, PanelRefusalReason.ImageNotResolvable)]
    [InlineData("web", "1", "11", "", "1", null, PanelRefusalReason.InvalidRootPassword)]
    [InlineData("web", "1", "11", "Secret-1", " ", null, PanelRefusalReason.LocationNotResolvable)]
    [InlineData("web", "1", "11", "Secret-1", "1", "ssh-rsa", PanelRefusalReason.LocationNotResolvable)]
    public async Task Create_refuses_an_order_it_cannot_carry_out_and_creates_nothing(
        string name, string plan, string image, string password, string location, string? key, PanelRefusalReason reason)
    {
        var host = new Host(standIn);

        // The hostname ends in a fresh number, so only the spoiled field can cause the refusal.
        var created = await host.Provider.CreateServerAsync(
            host.Order(standIn.NextService(), $"{name}{standIn.NextService()}", plan, image, password, location, key), default);

        Assert.Equal((PanelOutcome.Refused, reason), (created.Outcome, created.Reason));
        // Refusal must come before any POST, so a refused order leaves nothing on the panel.
        Assert.DoesNotContain(host.Transport.Requests, request => request.StartsWith("POST"));
    }

    /// <summary>
    /// Each row spoils the connection once: SSL off, a blank token, a token with a space, port 0 or
    /// 65536, or a hostname with a space.
    /// </summary>
    [Theory]
    [InlineData("panel.example", 443, false, "token")]
    [InlineData("panel.example", 443, true, " ")]
    [InlineData("panel.example", 443, true, "to ken")]
    [InlineData("panel.example", 0, true, "token")]
    [InlineData("panel.example", 65536, true, "token")]
    [InlineData("panel example", 443, true, "token")]
    public async Task An_unusable_connection_is_refused_and_sends_nothing(string hostname, int port, bool ssl, string token)
    {
        // This FakePanel has no answers, and any request that reached it would show in
        // Transport.Requests, which must stay empty.
        var host = new Host(new PanelServerConnection(hostname, port, ssl, token), new FakePanel());
        var service = new PanelService(1, "7");

        var start = await host.Provider.StartServerAsync(host.Account(service), default);
        var list = await host.Provider.ListServersAsync(new PanelListAccountsContext(host.Server, null), default);
        var test = await host.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(host.Server), default);

        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.NotConfigured), start);
        Assert.Equal(PanelRefusalReason.NotConfigured, list.Reason);
        // The connection test reports a connection it will not use as AuthenticationFailed rather
        // than as a refusal.
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed, test.Outcome);
        Assert.Empty(host.Transport.Requests);
    }

    [Fact]
    public async Task Suspend_keeps_its_mark_when_the_power_off_fails_and_start_and_reboot_then_refuse()
    {
        // GETs succeed with a normal server and every other request fails with 422. The forced
        // power-off inside Suspend therefore fails.
        var host = new Host(Panel, FakePanel.Answering(request => request.Method == HttpMethod.Get
            ? (HttpStatusCode.OK, Host.ServerJson())
            : (HttpStatusCode.UnprocessableEntity, "{\"message\":\"no\"}")));
        var service = new PanelService(7, "7");

        var suspended = await host.Provider.SuspendServerAsync(new PanelSuspendContext(Panel, service), default);
        var start = await host.Provider.StartServerAsync(host.Account(service), default);
        var reboot = await host.Provider.RebootServerAsync(host.Account(service), default);

        // Suspend is refused but its mark stays. Start and Reboot are then refused as Suspended
        // without contacting the panel, and the one POST is the failed stop.
        Assert.Equal(PanelOutcome.Refused, suspended.Outcome);
        Assert.NotNull(await host.Store.GetAsync("server:7:suspended", default));
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Suspended), start);
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Suspended), reboot);
        Assert.Single(host.Transport.Requests, request => request.StartsWith("POST"));
    }

    [Fact]
    public async Task A_rebuild_whose_reinstall_was_sent_before_only_resets_the_password()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);
        // A preset reinstalling mark makes this rebuild behave as a retry after its reinstall had
        // already gone out. It must reset the password only, then clear the mark.
        await host.Store.SetAsync($"server:{service.ProvisioningRef}:reinstalling", "1", default);

        var rebuilt = await host.Provider.RebuildServerAsync(new(host.Server, service, "21", null), default);

        Assert.Equal(PanelOutcome.Done, rebuilt.Outcome);
        Assert.DoesNotContain(host.Transport.Requests, request => request.Contains("/reinstall"));
        Assert.Null(await host.Store.GetAsync($"server:{service.ProvisioningRef}:reinstalling", default));
    }

    [Fact]
    public async Task Terminating_a_server_that_is_already_gone_clears_its_marks()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);
        await host.Provider.SuspendServerAsync(new PanelSuspendContext(host.Server, service), default);
        // Another Host deletes the server first, so the terminate below finds it already gone.
        await new Host(standIn).Provider.TerminateServerAsync(new PanelTerminateContext(host.Server, service), default);

        var terminated = await host.Provider.TerminateServerAsync(new PanelTerminateContext(host.Server, service), default);

        Assert.Equal(PanelOutcome.AlreadyDone, terminated.Outcome);
        Assert.Null(await host.Store.GetAsync($"server:{service.ProvisioningRef}:suspended", default));
    }

    [Fact]
    public async Task A_server_still_processing_is_not_acted_on()
    {
        // Every answer reports the server as still processing.
        var host = new Host(Panel, FakePanel.Answering(_ => (HttpStatusCode.OK, Host.ServerJson(processing: true))));
        var service = new PanelService(7, "7");

        var samePlan = await host.Provider.ChangePlanAsync(
            new PanelChangePackageContext(Panel, service, new PanelPackage("1")), default);
        var start = await Assert.ThrowsAsync<SolusApiException>(
            () => host.Provider.StartServerAsync(host.Account(service), default));
        var terminate = await host.Provider.TerminateServerAsync(new PanelTerminateContext(Panel, service), default);

        // Moving to the plan it already has and terminating both answer Pending, while Start
        // throws SolusApiException of kind Unsettled. None of them sends anything but GETs.
        Assert.Equal(PanelOutcome.Pending, samePlan.Outcome);
        Assert.Equal(SolusApiFailureKind.Unsettled, start.Kind);
        Assert.Equal(PanelOutcome.Pending, terminate.Outcome);
        Assert.DoesNotContain(host.Transport.Requests, request => !request.StartsWith("GET"));
    }

    [Fact]
    public async Task A_start_that_does_not_settle_in_time_is_pending()
    {
        // The panel always answers stopped, so the start never settles.
        var time = new FakeTimeProvider();
        var host = new Host(Panel, FakePanel.Answering(_ => (HttpStatusCode.OK, Host.ServerJson("stopped"))), time);

        var start = host.Provider.StartServerAsync(host.Account(new PanelService(7, "7")), default);
        // Each step gives the start 10 ms of real time, then moves the fake clock 3 seconds. This
        // runs out its wait in at most 100 steps, or 300 fake seconds.
        for (var step = 0; step < 100 && !start.IsCompleted; step++)
        {
            await Task.Delay(10);
            time.Advance(TimeSpan.FromSeconds(3));
        }

        Assert.Equal(PanelOutcome.Pending, (await start).Outcome);
        // The load and the start, then reads at 0, 3, ... 90 seconds: none past the 90-second wait.
        Assert.Equal(33, host.Transport.Requests.Count);
    }

    [Fact]
    public async Task A_service_without_a_server_and_an_unreadable_cursor_are_refused_unsent()
    {
        var host = new Host(Panel, new FakePanel());

        // A service without a provisioning ref is refused as ServerNotFound. Cursor "02" is
        // refused as InvalidCursor rather than read as page 2. Terminating ref "x" counts as
        // already done, and none of the three reaches the panel.
        var start = await host.Provider.StartServerAsync(host.Account(new PanelService(1, null)), default);
        var list = await host.Provider.ListServersAsync(new PanelListAccountsContext(Panel, "02"), default);
        var terminate = await host.Provider.TerminateServerAsync(new PanelTerminateContext(Panel, new PanelService(1, "x")), default);

        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ServerNotFound), start);
        Assert.Equal(PanelRefusalReason.InvalidCursor, list.Reason);
        Assert.Equal(PanelOutcome.AlreadyDone, terminate.Outcome);
        Assert.Empty(host.Transport.Requests);
    }

    /// <summary>
    /// Failed statuses map to connection outcomes: 500 to ServerError, 429 to RateLimited, 404 to
    /// UnexpectedResponse.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, PanelConnectionOutcome.ServerError)]
    [InlineData(HttpStatusCode.TooManyRequests, PanelConnectionOutcome.RateLimited)]
    [InlineData(HttpStatusCode.NotFound, PanelConnectionOutcome.UnexpectedResponse)]
    public async Task The_connection_test_answers_a_failed_exchange_as_its_kind(HttpStatusCode status, PanelConnectionOutcome outcome)
    {
        var host = new Host(Panel, FakePanel.Answering(_ => (status, "{}")));

        var test = await host.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(Panel), default);

        Assert.Equal(outcome, test.Outcome);
    }

    [Fact]
    public async Task The_connection_test_answers_an_unreachable_panel()
    {
        // Binding port 0 takes a free loopback port, and stopping at once frees it, so the test
        // aims at a port nothing listens on.
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Only the port differs from StandIn's own connection, so Unreachable can only come from
        // the closed port.
        var host = new Host(standIn.Server with { Port = port }, standIn.Transport());

        var test = await host.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(host.Server), default);

        Assert.Equal(PanelConnectionOutcome.Unreachable, test.Outcome);
    }
}
