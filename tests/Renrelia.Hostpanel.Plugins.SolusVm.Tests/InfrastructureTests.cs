/*
 * Exercises the API client against a FakePanel whose answers come from a test function. The tests
 * check which answers become failures and which throw, the token and escaped query sent, paging
 * with its page cap and id de-duplication, the body-size cap, and the deadline on a fake clock.
 * The last two tests call SolusWireMapper directly on hand-built wire records, pinning which rows
 * are dropped and how their fields convert.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Tests;

/// <summary>The API client's exchanges, paging and limits, and the wire mapper.</summary>
public sealed class InfrastructureTests
{
    /// <summary>
    /// The client uses the default limits and the system clock unless a test overrides them. The
    /// token here is "token", which one test expects back as "Bearer token".
    /// </summary>
    private static SolusApiClient Client(FakePanel panel, SolusLimits? limits = null, TimeProvider? time = null) =>
        new(panel.CreateClient(), SolusEndpoint.TryCreate(new PanelServerConnection("panel.example", null, true, "token"))!,
            time ?? TimeProvider.System, NullLogger.Instance, limits ?? SolusLimits.Default);

    /// <summary>
    /// A 502 throws even though its body gives a message. A 200 with truncated JSON, or with a
    /// server row holding only an id, also throws Unexpected.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "{\"message\":\"gone\"}", SolusFailure.NotFound, null)]
    [InlineData(HttpStatusCode.Forbidden, "{}", SolusFailure.AccessDenied, null)]
    [InlineData(HttpStatusCode.NotFound, "<html>Not Found</html>", null, SolusApiFailureKind.Unexpected)]
    [InlineData(HttpStatusCode.BadGateway, "{\"message\":\"down\"}", null, SolusApiFailureKind.ServerError)]
    [InlineData(HttpStatusCode.OK, "{\"data\":", null, SolusApiFailureKind.Unexpected)]
    [InlineData(HttpStatusCode.OK, "{\"data\":{\"id\":7}}", null, SolusApiFailureKind.Unexpected)]
    public async Task An_answer_is_a_failure_only_where_the_panel_gave_its_reason(
        HttpStatusCode status, string body, SolusFailure? failure, SolusApiFailureKind? kind)
    {
        // The task is started here and awaited only inside the branch, so ThrowsAsync observes its
        // exception.
        var read = Client(FakePanel.Answering(_ => (status, body))).GetServerAsync(7, default);

        if (kind is null)
        {
            Assert.Equal(failure, (await read).Failure);
        }
        else
        {
            Assert.Equal(kind, (await Assert.ThrowsAsync<SolusApiException>(() => read)).Kind);
        }
    }

    [Fact]
    public async Task A_request_carries_the_token_and_an_escaped_query_and_a_name_must_match_exactly()
    {
        string? authorization = null;
        var panel = new FakePanel(null, (request, _) =>
        {
            authorization = request.Headers.Authorization?.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"data\":[{\"id\":1,\"name\":\"web 10\"},{\"id\":2,\"name\":\"web 1\"}]}"),
            });
        });

        var found = await Client(panel).FindServersByNameAsync("web 1", default);

        Assert.Equal("Bearer token", authorization);
        // The name is sent as a search filter with brackets and the space escaped, starting at
        // page 1. The search answers with both "web 10" and "web 1", and only the exact name (id
        // 2) is kept.
        Assert.Equal(["GET servers?filter%5Bsearch%5D=web%201&page=1"], panel.Requests);
        Assert.Equal(2, Assert.Single(found.Value).Id);
    }

    [Fact]
    public async Task A_listing_follows_its_next_links_and_stops_at_the_page_cap()
    {
        // Every page claims a next page, so only the cap ends the listing. It stops after the
        // third request and throws Unexpected rather than returning a partial list.
        var panel = FakePanel.Answering(_ => (HttpStatusCode.OK, "{\"data\":[{\"id\":1}],\"links\":{\"next\":\"more\"}}"));

        var listing = await Assert.ThrowsAsync<SolusApiException>(
            () => Client(panel, SolusLimits.Default with { MaxPages = 3 }).ListPlansAsync(default));

        Assert.Equal(SolusApiFailureKind.Unexpected, listing.Kind);
        Assert.Equal(["GET plans?page=1", "GET plans?page=2", "GET plans?page=3"], panel.Requests);
    }

    [Fact]
    public async Task A_plan_listing_drops_an_id_seen_on_an_earlier_page_but_keeps_plans_that_share_a_name()
    {
        // Page 1 lists ids 1 and 2, both named Small, and page 2 repeats id 2. The result keeps 1
        // and 2 once each, and a plan's Name carries its id as text.
        var panel = FakePanel.Answering(request => (HttpStatusCode.OK, request.RequestUri!.Query.EndsWith("page=1")
            ? "{\"data\":[{\"id\":1,\"name\":\"Small\"},{\"id\":2,\"name\":\"Small\"}],\"links\":{\"next\":\"more\"}}"
            : "{\"data\":[{\"id\":2,\"name\":\"Small\"}]}"));

        var plans = await Client(panel).ListPlansAsync(default);

        Assert.Equal(["1", "2"], plans.Value!.Select(plan => plan.Name));
    }

    [Fact]
    public async Task An_answer_longer_than_the_body_cap_is_refused()
    {
        // This 33-byte answer would otherwise be a valid empty listing, but it exceeds the 16-byte
        // cap.
        var panel = FakePanel.Answering(_ => (HttpStatusCode.OK, "{\"data\":[],\"links\":{\"next\":null}}"));

        var read = await Assert.ThrowsAsync<SolusApiException>(
            () => Client(panel, SolusLimits.Default with { MaxBodyBytes = 16 }).ListPlansAsync(default));

        Assert.Equal(SolusApiFailureKind.Unexpected, read.Kind);
    }

    [Fact]
    public async Task A_panel_that_does_not_answer_times_out_at_the_deadline()
    {
        var time = new FakeTimeProvider();
        // The handler waits until it is cancelled, so only the deadline can end the request.
        var panel = new FakePanel(null, async (_, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage();
        });

        var read = Client(panel, time: time).GetServerAsync(7, default);
        // The request is still open at 29 seconds and times out at 30, which pins the default
        // deadline to the second.
        time.Advance(TimeSpan.FromSeconds(29));
        Assert.False(read.IsCompleted);
        time.Advance(TimeSpan.FromSeconds(1));

        Assert.Equal(SolusApiFailureKind.TimedOut, (await Assert.ThrowsAsync<SolusApiException>(() => read)).Kind);
    }

    [Fact]
    public void A_server_row_without_identity_is_dropped_and_the_rest_maps_what_it_can()
    {
        // The default row lists two IPv4 addresses, only the second marked primary, and one empty
        // IPv6 address.
        SolusServerWire Row(int? id = 5, string? name = "web", double? cpu = 50, long? outgoing = 200) => new(
            id, name, null, "started", null, new SolusSpecificationsWire(20, 1024, 1),
            new SolusIpAddressesWire(
                [new SolusIpv4Wire("192.0.2.1", null), new SolusIpv4Wire("192.0.2.2", true)],
                [new SolusIpv6Wire("", null)]),
            new SolusRefWire(3, "Small"), new SolusUsageWire(cpu, new SolusNetworkUsageWire(300, outgoing), null));

        Assert.Null(SolusWireMapper.ToServer(Row(id: null)));
        Assert.Null(SolusWireMapper.ToServer(Row(id: 0)));
        Assert.Null(SolusWireMapper.ToServer(Row(name: "")));
        var server = SolusWireMapper.ToServer(Row())!;
        // The primary IPv4 address is chosen, and the empty IPv6 becomes null. Disk 20 becomes 20
        // << 30 bytes, and traffic is incoming 300 plus outgoing 200, giving 500.
        Assert.Equal((5, 3, "192.0.2.2", null, 20L << 30, 500L, 50.0),
            (server.Id, server.PlanId, server.Ipv4Address, server.Ipv6Address, server.DiskBytes, server.TrafficBytes, server.CpuPercent));
        // A null processing flag on the wire reads as false.
        Assert.False(server.IsProcessing);
        // CPU outside 0 to 100 is dropped to null. Traffic becomes null when either direction is
        // missing.
        Assert.Null(SolusWireMapper.ToServer(Row(cpu: 100.5))!.CpuPercent);
        Assert.Null(SolusWireMapper.ToServer(Row(cpu: -1))!.CpuPercent);
        Assert.Null(SolusWireMapper.ToServer(Row(outgoing: null))!.TrafficBytes);
    }

    [Fact]
    public void The_catalogue_keeps_visible_rows_with_identity_only()
    {
        // A null visibility counts as visible and only an explicit false hides a row. A row
        // without an id is dropped. A name is trimmed, so " Small " shows as "Small" and a blank
        // one as empty. The "next" link gives page 2 after page 1.
        var plans = SolusWireMapper.ToPlanPage(new SolusPlansWire(
        [
            new SolusPlanWire(1, " Small ", null, null), new SolusPlanWire(2, "Hidden", null, false),
            new SolusPlanWire(null, "No id", null, true), new SolusPlanWire(4, " ", null, true),
        ], new SolusLinksWire("next")), 1);
        // Each visible version of a visible image becomes one image, with the version's id and the
        // image and version names joined. A hidden version, a version without an id and a hidden
        // image are dropped. With a blank image name and no version name, the name falls back to
        // the id, as in "31 31".
        var images = SolusWireMapper.ToImagePage(new SolusOsImagesWire(
        [
            new SolusOsImageWire(1, "Ubuntu", [new(11, "24.04", true), new(12, "23.10", false), new(null, "x", true)], true),
            new SolusOsImageWire(2, "Hidden", [new(21, "1", true)], false),
            new SolusOsImageWire(3, " ", [new(31, null, null)], null),
        ], null), 1);
        // A location's plan ids are de-duplicated and 0 is dropped. A blank-named location is
        // dropped even though it is marked visible. An empty next link means no next page.
        var locations = SolusWireMapper.ToLocationPage(new SolusLocationsWire(
        [
            new SolusLocationWire(1, "Amsterdam", null, [new(2, null), new(2, null), new(0, null)]),
            new SolusLocationWire(2, " ", true, null),
        ], new SolusLinksWire("")), 1);

        Assert.Equal(["1 Small", "4 "], plans.Items.Select(plan => $"{plan.Name} {plan.DisplayName}"));
        Assert.Equal(2, plans.NextPage);
        Assert.Equal(["11 Ubuntu 24.04", "31 31"], images.Items.Select(image => $"{image.Id} {image.Name}"));
        Assert.Null(images.NextPage);
        Assert.Equal(["2"], Assert.Single(locations.Items).AvailablePlans);
        Assert.Null(locations.NextPage);
    }
}
