/*
 * Drives each provider job as the host would, against the panel served by the shared StandIn
 * fixture. Each test checks the outcome the provider returns and the requests recorded on
 * host.Transport, each written as method, path and body. Every test builds its own Host over the
 * same StandIn, so panel state lasts across the collection, and fresh ids from standIn.NextService
 * keep each test's servers apart. Most tests first create a server through host.CreateAsync, act
 * on it through host.Account(service), and read it back with host.UsageAsync. Where a job must
 * clear a mark the provider keeps in host.Store, such as server:{ref}:suspended, the store is read
 * directly.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Time.Testing;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Tests;

/// <summary>One test a job, through the provider as the host calls it, against the SolusVM stand-in.</summary>
[Collection(StandInCollection.Name)]
public sealed class JobTests(StandIn standIn)
{
    [Fact]
    public async Task Create_makes_the_server_once_and_a_retry_answers_it_again()
    {
        var host = new Host(standIn);
        var id = standIn.NextService();
        // The order carries the hostname web{id} and an SSH key, so the create body can be checked
        // for both.
        var order = host.Order(id, $"web{id}", key: "ssh-ed25519 AAAAC3Nza me@example");

        var created = await host.Provider.CreateServerAsync(order, default);
        // The retry repeats the same order and must answer AlreadyDone with the very same server.
        // The third order comes from a new service id but reuses the hostname web{id}, and the
        // provider refuses it.
        var retried = await host.Provider.CreateServerAsync(order, default);
        var taken = await host.Provider.CreateServerAsync(host.Order(standIn.NextService(), $"web{id}"), default);

        Assert.Equal(PanelOutcome.Done, created.Outcome);
        Assert.NotNull(created.Value!.Ipv4Address);
        Assert.NotNull(created.Value.Ipv6Address);
        // Comparing tuples checks outcome and value together, so a retry that answered a different
        // server would fail here.
        Assert.Equal((PanelOutcome.AlreadyDone, created.Value), (retried.Outcome, retried.Value));
        Assert.Equal((PanelOutcome.Refused, PanelRefusalReason.Unknown), (taken.Outcome, taken.Reason));
        // Assert.Single proves that all three calls together sent just one create: neither the
        // retry nor the refused order reached POST servers.
        var post = Assert.Single(host.Transport.Requests, request => request.StartsWith("POST servers "));
        // The panel description ties the server to the service id.
        Assert.Contains($"\"description\":\"hostpanel-service-{id}\"", post);
        // Host.Order's defaults reach the body as plan 1, location 1 and os 11, the image
        // ListImagesAsync lists as Ubuntu 24.04.
        Assert.Contains("\"plan\":1,\"location\":1,\"os\":11", post);
        Assert.Contains("ssh-ed25519 AAAAC3Nza me@example", post);
    }

    [Fact]
    public async Task Start_starts_a_stopped_server()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);
        // A new server is already running, as the usage test shows, so it is stopped first to give
        // Start something to do.
        await host.Provider.StopServerAsync(host.Account(service), default);

        var started = await host.Provider.StartServerAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, started.Outcome);
        Assert.Equal(VirtualServerPowerState.Running, (await host.UsageAsync(service)).PowerState);
    }

    [Fact]
    public async Task Stop_shuts_the_guest_down()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        var stopped = await host.Provider.StopServerAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, stopped.Outcome);
        Assert.Equal(VirtualServerPowerState.Off, (await host.UsageAsync(service)).PowerState);
        // Stop asks for a graceful shutdown with force false; PowerOff below sends force true to
        // the same endpoint.
        Assert.Contains($"POST servers/{service.ProvisioningRef}/stop {{\"force\":false}}", host.Transport.Requests);
    }

    [Fact]
    public async Task Power_off_forces_the_server_off()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        var off = await host.Provider.PowerOffServerAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, off.Outcome);
        Assert.Equal(VirtualServerPowerState.Off, (await host.UsageAsync(service)).PowerState);
        Assert.Contains($"POST servers/{service.ProvisioningRef}/stop {{\"force\":true}}", host.Transport.Requests);
    }

    [Fact]
    public async Task Reboot_restarts_a_running_server_and_refuses_a_stopped_one()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        var rebooted = await host.Provider.RebootServerAsync(host.Account(service), default);
        // Reboot is tried once while running and again after a stop. Assert.Single on restart
        // requests shows the stopped attempt is refused as ContainerStopped without being sent.
        await host.Provider.StopServerAsync(host.Account(service), default);
        var stopped = await host.Provider.RebootServerAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, rebooted.Outcome);
        Assert.Single(host.Transport.Requests, request => request.StartsWith($"POST servers/{service.ProvisioningRef}/restart"));
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.ContainerStopped), stopped);
    }

    [Fact]
    public async Task Suspend_marks_the_service_and_forces_it_off()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        // Suspend forces the server off and leaves a mark. That mark makes the later Start be
        // refused as Suspended, and makes usage report Suspended rather than Off.
        var suspended = await host.Provider.SuspendServerAsync(new PanelSuspendContext(host.Server, service), default);
        var start = await host.Provider.StartServerAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, suspended.Outcome);
        Assert.Contains($"POST servers/{service.ProvisioningRef}/stop {{\"force\":true}}", host.Transport.Requests);
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Suspended), start);
        Assert.Equal(VirtualServerPowerState.Suspended, (await host.UsageAsync(service)).PowerState);
    }

    [Fact]
    public async Task Unsuspend_clears_the_mark_and_leaves_the_server_off()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);
        await host.Provider.SuspendServerAsync(new PanelSuspendContext(host.Server, service), default);

        // Unsuspend removes the mark but does not power the server back on, so usage reads Off and
        // a Start now succeeds.
        var unsuspended = await host.Provider.UnsuspendServerAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, unsuspended.Outcome);
        Assert.Equal(VirtualServerPowerState.Off, (await host.UsageAsync(service)).PowerState);
        Assert.Equal(PanelOutcome.Done, (await host.Provider.StartServerAsync(host.Account(service), default)).Outcome);
    }

    [Fact]
    public async Task Terminate_deletes_the_server_and_clears_its_marks()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);
        await host.Provider.SuspendServerAsync(new PanelSuspendContext(host.Server, service), default);

        var terminated = await host.Provider.TerminateServerAsync(new PanelTerminateContext(host.Server, service), default);

        Assert.Equal(PanelOutcome.Done, terminated.Outcome);
        // Once deleted, the server is unknown to the panel, so usage is refused as ServerNotFound.
        Assert.Equal(PanelRefusalReason.ServerNotFound,
            (await host.Provider.GetServerUsageAsync(host.Account(service), default)).Reason);
        // Terminate must also delete the suspended mark set above; a cleared key reads back as
        // null.
        Assert.Null(await host.Store.GetAsync($"server:{service.ProvisioningRef}:suspended", default));
    }

    [Fact]
    public async Task Rebuild_reinstalls_the_image_then_resets_the_password()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        // Rebuilds onto image 21. A non-empty password in the result shows the password reset ran
        // after the reinstall.
        var rebuilt = await host.Provider.RebuildServerAsync(
            new(host.Server, service, "21", null), default);

        Assert.Equal(PanelOutcome.Done, rebuilt.Outcome);
        Assert.NotEmpty(rebuilt.Value!.Password);
        Assert.Contains($"POST servers/{service.ProvisioningRef}/reinstall {{\"os\":21}}", host.Transport.Requests);
        // The reinstalling mark must be gone once the rebuild completes. OperationRuleTests shows
        // what a leftover mark does to the next rebuild.
        Assert.Null(await host.Store.GetAsync($"server:{service.ProvisioningRef}:reinstalling", default));
    }

    [Fact]
    public async Task Change_plan_resizes_the_server()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        var moved = await host.Provider.ChangePlanAsync(
            new PanelChangePackageContext(host.Server, service, new PanelPackage("2")), default);

        Assert.Equal(PanelOutcome.Done, moved.Outcome);
        // Plan 2 gives 2 GiB of memory: 2L << 30 is 2 × 1,073,741,824 bytes.
        Assert.Equal(2L << 30, (await host.UsageAsync(service)).MemoryBytes);
    }

    [Fact]
    public async Task Reset_root_password_answers_a_new_one_each_time()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);
        // The same context is used for both calls, yet each reset must produce a different
        // password.
        var context = new PanelChangePasswordContext(host.Server, service);

        var first = await host.Provider.ResetRootPasswordAsync(context, default);
        var second = await host.Provider.ResetRootPasswordAsync(context, default);

        Assert.Equal(PanelOutcome.Done, first.Outcome);
        Assert.NotEqual(first.Value!.Password, second.Value!.Password);
    }

    [Fact]
    public async Task Console_opens_on_the_services_server()
    {
        var host = new Host(standIn);
        var service = await host.CreateAsync(standIn);

        var console = await host.Provider.CreateConsoleSessionAsync(host.Account(service), default);

        Assert.Equal(PanelOutcome.Done, console.Outcome);
        // The console URL must name this server's ref under /vnc/, followed by a query string.
        Assert.Contains($"/vnc/{service.ProvisioningRef}?", console.Value!.Url);
    }

    [Fact]
    public async Task Usage_reads_the_servers_figures_at_the_hosts_time()
    {
        // The fake clock fixes the host's time so ReadAt can be compared exactly. This shows usage
        // is stamped with the host's time.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 15, 8, 0, 0, TimeSpan.Zero));
        var host = new Host(standIn, time);
        var service = await host.CreateAsync(standIn);

        var usage = await host.UsageAsync(service);

        Assert.Equal(time.GetUtcNow(), usage.ReadAt);
        Assert.Equal(VirtualServerPowerState.Running, usage.PowerState);
        // These are plan 1's figures: 1 GiB of memory and 20 GiB of disk, matching the plan list
        // below.
        Assert.Equal((1L << 30, 20L << 30), (usage.MemoryBytes, usage.DiskBytes));
        Assert.InRange(usage.CpuPercent!.Value, 0, 100);
        Assert.True(usage.TrafficBytes > 0 && usage.DiskUsedBytes > 0);
    }

    [Fact]
    public async Task Images_are_the_visible_versions()
    {
        var host = new Host(standIn);

        var images = await host.Provider.ListImagesAsync(host.Catalog, default);

        // Images come back as id and name, in panel order.
        Assert.Equal(["11 Ubuntu 24.04", "12 Ubuntu 22.04", "21 Debian 12"], images.Value!.Select(image => $"{image.Id} {image.Name}"));
    }

    [Fact]
    public async Task Plans_are_the_visible_plans()
    {
        var host = new Host(standIn);

        var plans = await host.Provider.ListPlansAsync(host.Catalog, default);

        // A plan's Name is its panel id and DisplayName is its label. The first plan has 1 core, 1
        // GiB of memory and 20 GiB of disk.
        Assert.Equal(["1 Small", "2 Medium", "3 Large"], plans.Value!.Select(plan => $"{plan.Name} {plan.DisplayName}"));
        Assert.Equal((1, 1L << 30, 20L << 30), (plans.Value![0].CpuCores, plans.Value[0].MemoryBytes, plans.Value[0].DiskBytes));
    }

    [Fact]
    public async Task Locations_are_the_visible_locations_with_their_plans()
    {
        var host = new Host(standIn);

        var locations = await host.Provider.ListLocationsAsync(host.Catalog, default);

        // Each location lists its plan ids: Amsterdam offers plans 1 and 2, Frankfurt plans 2 and
        // 3.
        Assert.Equal(["1 Amsterdam 1,2", "2 Frankfurt 2,3"],
            locations.Value!.Select(location => $"{location.Id} {location.Name} {string.Join(',', location.AvailablePlans)}"));
    }

    [Fact]
    public async Task Connection_test_passes_with_the_token_and_fails_without_it()
    {
        var host = new Host(standIn);

        var good = await host.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(host.Server), default);
        // The with-expression changes only the token, so AuthenticationFailed can only come from
        // the token.
        var bad = await host.Provider.TestServerConnectionAsync(
            new PanelTestConnectionContext(host.Server with { ApiToken = "wrong" }), default);

        Assert.Equal(PanelConnectionOutcome.Connected, good.Outcome);
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed, bad.Outcome);
    }

    [Fact]
    public async Task Servers_are_listed_page_by_page_with_a_cursor()
    {
        var host = new Host(standIn);
        // Three servers fill more than one page of two, whatever else the panel holds.
        PanelService[] created = [await host.CreateAsync(standIn), await host.CreateAsync(standIn), await host.CreateAsync(standIn)];
        var cursors = new List<string?>();
        var entries = new List<PanelAccountEntry>();
        // Pages are walked until NextCursor is null. Every cursor is recorded, including the final
        // null.
        string? cursor = null;
        do
        {
            var page = await host.Provider.ListServersAsync(new PanelListAccountsContext(host.Server, cursor), default);
            entries.AddRange(page.Accounts);
            cursor = page.NextCursor;
            cursors.Add(cursor);
        }
        while (cursor is not null);

        // Every created server must appear as its provisioning ref paired with the hostname
        // web{ServiceId}.
        Assert.All(created, service => Assert.Contains(new PanelAccountEntry(service.ProvisioningRef!, $"web{service.ServiceId}"), entries));
        // Cursors are page numbers counted from 2. With three pages they run "2", "3", null:
        // Range(2, Count - 1) yields the non-null ones and Append(null) adds the end.
        Assert.Equal(Enumerable.Range(2, cursors.Count - 1).Select(page => page.ToString()).Append(null), cursors);
        // No entry may appear on two pages.
        Assert.Equal(entries.Count, entries.Distinct().Count());
    }
}
