/*
 * Runs the SolusVM server app over HTTPS on loopback for the test run, and builds the hosts that
 * call the provider against it. StandIn starts the app, and Transport() wraps a handler pinned to
 * its certificate in a FakePanel. FakePanel records every request before it either answers the
 * request itself or forwards it. Host joins a connection, a transport, an in-memory store and
 * fixed settings into one provider.
 */
using System.Net;
using System.Text;
using Hostpanel.Example;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.SolusVm.Application;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Tests;

/// <summary>
/// Every test class in this collection shares one StandIn, which is started once before the first
/// test and disposed after the last.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandIn>
{
    public const string Name = "SolusVM stand-in";
}

/// <summary>The SolusVM stand-in on loopback, for the whole run, with a page size of two.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// The Guid keeps each run's certificate path unique. PinnedTransport reads this file when it
    /// is made, so Transport() needs the file to be present.
    /// </summary>
    private readonly string _certificate = Path.Combine(Path.GetTempPath(), $"solusvm-test-{Guid.NewGuid():N}.crt");
    private WebApplication? _app;
    private int _lastService;

    public PanelServerConnection Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, so the real port is only known after
        // StartAsync.
        _app = SolusVmStandIn.Build(["--urls=https://127.0.0.1:0", $"--CertificateFile={_certificate}",
            "--Token=test-token", "--PageSize=2", "--Logging:LogLevel:Default=None"]);
        await _app.StartAsync();
        Server = new PanelServerConnection("127.0.0.1", new Uri(_app.Urls.Single()).Port, true, "test-token");
    }

    public async Task DisposeAsync()
    {
        // This assumes InitializeAsync ran first.
        await _app!.DisposeAsync();
        File.Delete(_certificate);
    }

    /// <summary>
    /// Interlocked keeps service ids distinct when tests run in parallel; the first call returns 1.
    /// </summary>
    public int NextService() => Interlocked.Increment(ref _lastService);

    /// <summary>
    /// Each call gives a new FakePanel with an empty request list.
    /// </summary>
    public FakePanel Transport() => new(new PinnedTransport(_certificate).Handler());
}

/// <summary>
/// The host's transport in a test: it records each request and answers it itself where it is
/// given an answer, and otherwise hands it on to the stand-in.
/// </summary>
public sealed class FakePanel : DelegatingHandler, IPanelTransport
{
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? _answer;

    public FakePanel(HttpMessageHandler? inner = null,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? answer = null)
    {
        // Answering passes no inner handler, so its requests are never forwarded.
        if (inner is not null)
        {
            InnerHandler = inner;
        }

        _answer = answer;
    }

    public List<string> Requests { get; } = [];

    /// <summary>
    /// disposeHandler: false keeps this FakePanel and its Requests usable after a client is
    /// disposed.
    /// </summary>
    public HttpClient CreateClient() => new(this, disposeHandler: false);

    public static FakePanel Answering(Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> answer) =>
        new(null, (request, _) =>
        {
            var (status, body) = answer(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) });
        });

    /// <summary>Records each request as its method, its path and query beneath the API prefix, and its body.</summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : " " + await request.Content.ReadAsStringAsync(ct);
        // A POST to /api/v1/servers with a body is recorded as "POST servers" followed by a space
        // and the body. A GET carries no body, so it gets no trailing space.
        Requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery.Replace("/api/v1/", "")}{body}");
        // When an answer was given, it takes precedence over the inner handler.
        return await (_answer is null ? base.SendAsync(request, ct) : _answer(request, ct));
    }
}

/// <summary>A host with its own plug-in store, calling the provider as the host does.</summary>
public sealed class Host
{
    public Host(PanelServerConnection server, FakePanel transport, TimeProvider? time = null)
    {
        Server = server;
        Transport = transport;
        // The key follows the provider's "plugin:setting" form, so GetConfig("location") reads
        // "1".
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["solusvm:location"] = "1" }).Build();
        // The Store initializer has already run at this point, so the provider receives a non-null
        // store.
        Provider = new SolusProvisioningProvider(configuration, NullLogger<SolusProvisioningProvider>.Instance,
            transport, Store, time ?? TimeProvider.System);
    }

    public Host(StandIn standIn, TimeProvider? time = null)
        : this(standIn.Server, standIn.Transport(), time)
    {
    }

    public PanelServerConnection Server { get; }

    public FakePanel Transport { get; }

    public MemoryPluginStore Store { get; } = new();

    public SolusProvisioningProvider Provider { get; }

    public VirtualServerCatalogContext Catalog => new(Server);

    public PanelAccountContext Account(PanelService service) => new(Server, service);

    /// <summary>
    /// A new order's service has no ProvisioningRef yet.
    /// </summary>
    public VirtualServerCreateContext Order(int serviceId, string name, string plan = "1", string image = "11",
        string password = "Secret-1", string? location = null, string? key = null) =>
        new(Server, new PanelService(serviceId, null), name, new VirtualServerPlan(plan, null, null, null), image,
            password, location, key);

    /// <summary>Creates a server for a new service and answers the service as the host keeps it.</summary>
    public async Task<PanelService> CreateAsync(StandIn standIn)
    {
        var id = standIn.NextService();
        var created = await Provider.CreateServerAsync(Order(id, $"web{id}"), default);
        // A refused create leaves Value null, and the test fails here.
        return new PanelService(id, created.Value!.ProvisioningRef);
    }

    public async Task<VirtualServerUsage> UsageAsync(PanelService service) =>
        (await Provider.GetServerUsageAsync(Account(service), default)).Value!;

    /// <summary>A server row in the panel's wire shape.</summary>
    public static string ServerJson(string status = "started", bool processing = false, int plan = 1) =>
        "{\"data\":{\"id\":7,\"name\":\"web7\",\"description\":\"hostpanel-service-7\",\"status\":\"" + status
        + "\",\"is_processing\":" + (processing ? "true" : "false") + ",\"plan\":{\"id\":" + plan + "}}}";
}
