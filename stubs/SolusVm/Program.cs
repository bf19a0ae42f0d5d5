// Stand-in for a SolusVM panel's REST API. SolusVM is a server that commands other machines and is
// not rebuilt here: this small program serves, under /api/v1, the calls the plug-in makes, in the
// plug-in's wire shapes, over HTTPS on loopback. Its servers live in memory; its catalogue comes
// from catalogue.json beside it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

await SolusVmStandIn.Build(args).RunAsync();

public static class SolusVmStandIn
{
    /// <summary>
    /// Builds the stand-in from its settings (appsettings.json, then the command line): the URLs it
    /// listens on, the bearer token it accepts, its page size and where it writes its certificate.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(
            new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration;
        var certificate = MakeCertificate();
        File.WriteAllText(settings["CertificateFile"]!, certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.Services.ConfigureHttpJsonOptions(json =>
            json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        var panel = new Panel(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")))!,
            settings.GetValue("PageSize", 10));
        var bearer = "Bearer " + settings["Token"];
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != bearer)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { message = "Unauthenticated." });
                return;
            }

            await next();
        });

        var api = app.MapGroup("/api/v1");
        api.MapGet("/plans", (HttpRequest request, int? page) => panel.Page(request, panel.Catalogue("plans"), page));
        api.MapGet("/os_images", (HttpRequest request, int? page) => panel.Page(request, panel.Catalogue("os_images"), page));
        api.MapGet("/locations", (HttpRequest request, int? page) => panel.Page(request, panel.Catalogue("locations"), page));
        api.MapGet("/servers", (HttpRequest request, int? page) =>
        {
            var search = request.Query["filter[search]"].ToString();
            return panel.Page(request, panel.Servers.Values.OrderBy(server => server.Id)
                .Where(server => server.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(panel.Wire).ToList(), page);
        });
        api.MapGet("/servers/{id:int}", (int id) => panel.With(id, server => Results.Json(new { Data = panel.Wire(server) })));
        api.MapPost("/servers", (CreateBody body) =>
        {
            if (panel.Invalid(("plan", body.Plan), ("location", body.Location), ("os", body.Os)) is { } invalid)
            {
                return invalid;
            }

            var id = Interlocked.Increment(ref panel.LastId);
            var plan = panel.Find("plans", body.Plan)!;
            var server = new Server
            {
                Id = id, Name = body.Name, Description = body.Description, PlanId = body.Plan, OsVersionId = body.Os,
                Ipv4 = $"192.0.2.{id % 254 + 1}", Ipv6 = $"2001:db8::{id:x}", Password = body.Password, UserData = body.UserData,
                Cpu = Random.Shared.Next(1, 50), Incoming = Random.Shared.NextInt64(1, 1L << 30),
                Outgoing = Random.Shared.NextInt64(1, 1L << 30),
                DiskUsed = Random.Shared.NextInt64(1, plan["params"]!["disk"]!.GetValue<long>() << 30),
            };
            panel.Servers[id] = server;
            return Results.Json(new { Data = panel.Wire(server) }, statusCode: StatusCodes.Status201Created);
        });
        api.MapDelete("/servers/{id:int}", (int id) =>
            panel.Servers.TryRemove(id, out _) ? Results.NoContent() : Panel.NotFound());
        api.MapPost("/servers/{id:int}/start", (int id) => panel.With(id, server =>
        {
            (server.Status, server.Cpu) = ("started", Random.Shared.Next(1, 50));
            return Results.Json(new { Data = panel.Wire(server) });
        }));
        // Force is accepted but ignored: every stop sets the status to stopped and CPU to zero,
        // whereas a real panel tells a forced power-off from a graceful shutdown.
        api.MapPost("/servers/{id:int}/stop", (int id, StopBody body) => panel.With(id, server =>
        {
            (server.Status, server.Cpu) = ("stopped", 0);
            return Results.Json(new { Data = panel.Wire(server) });
        }));
        // Restart changes nothing here and only returns the server as it stands, unlike a real
        // panel, which reboots the machine.
        api.MapPost("/servers/{id:int}/restart", (int id) =>
            panel.With(id, server => Results.Json(new { Data = panel.Wire(server) })));
        // PreserveDisk is ignored: the disk figure always follows the new plan, because Wire reads
        // it from the plan, whereas a real panel can keep the old disk size when asked to.
        api.MapPost("/servers/{id:int}/resize", (int id, ResizeBody body) => panel.With(id, server =>
        {
            if (panel.Invalid(("plan_id", body.PlanId)) is { } invalid)
            {
                return invalid;
            }

            server.PlanId = body.PlanId;
            return Results.Json(new { Data = panel.Wire(server) });
        }));
        api.MapPost("/servers/{id:int}/reinstall", (int id, ReinstallBody body) => panel.With(id, server =>
        {
            if (panel.Invalid(("os", body.Os)) is { } invalid)
            {
                return invalid;
            }

            (server.OsVersionId, server.UserData, server.DiskUsed) = (body.Os, body.UserData, 1L << 30);
            return Results.Json(new { Data = panel.Wire(server) });
        }));
        api.MapPost("/servers/{id:int}/reset_password", (int id) => panel.With(id, server =>
        {
            server.Password = RandomNumberGenerator.GetString("abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 16);
            return Results.Json(new { Data = new { server.Password } });
        }));
        // The console URL points at a /vnc path that this program maps no route for, so it can be
        // handed on but not opened. The token in it is random and is never read back.
        api.MapPost("/servers/{id:int}/vnc_up", (int id, HttpRequest request) => panel.With(id, server =>
            Results.Json(new { Data = new { Url = $"wss://{request.Host}/vnc/{server.Id}?token={Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}" } })));
        return app;
    }

    /// <summary>A self-signed certificate for localhost and 127.0.0.1, made anew at each start.</summary>
    private static X509Certificate2 MakeCertificate()
    {
        var request = new CertificateRequest("CN=localhost", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    }

    private sealed record CreateBody(string Name, string? Description, string? Password, int Plan, int Location, int Os, string? UserData);

    private sealed record StopBody(bool Force);

    private sealed record ResizeBody(int PlanId, bool PreserveDisk);

    private sealed record ReinstallBody(int Os, string? UserData);

    private sealed class Server
    {
        public int Id { get; init; }
        public required string Name { get; init; }
        public string? Description { get; init; }
        public string Status { get; set; } = "started";
        public int PlanId { get; set; }
        public int OsVersionId { get; set; }
        public required string Ipv4 { get; init; }
        public required string Ipv6 { get; init; }
        public string? Password { get; set; }
        public string? UserData { get; set; }
        public double Cpu { get; set; }
        public long Incoming { get; init; }
        public long Outgoing { get; init; }
        public long DiskUsed { get; set; }
    }

    /// <summary>The panel's state: its catalogue and its servers.</summary>
    private sealed class Panel(JsonNode catalogue, int pageSize)
    {
        public int LastId;

        public ConcurrentDictionary<int, Server> Servers { get; } = new();

        public static IResult NotFound() => Results.Json(new { message = "Not found." }, statusCode: StatusCodes.Status404NotFound);

        public List<JsonNode> Catalogue(string kind) => catalogue[kind]!.AsArray().Select(item => item!).ToList();

        /// <summary>A plan, a location or an OS version by id, hidden ones included.</summary>
        public JsonNode? Find(string kind, int id) => (kind == "os"
                ? Catalogue("os_images").SelectMany(image => image["versions"]!.AsArray()!)
                : Catalogue(kind))
            .FirstOrDefault(item => item!["id"]!.GetValue<int>() == id);

        /// <summary>A 422 naming each field whose id is in no catalogue, or null when all exist.</summary>
        public IResult? Invalid(params (string Field, int Id)[] fields)
        {
            var errors = fields.Where(field => Find(field.Field switch
                {
                    "plan" or "plan_id" => "plans",
                    "location" => "locations",
                    _ => "os",
                }, field.Id) is null)
                .ToDictionary(field => field.Field, field => new[] { $"The selected {field.Field} is invalid." });
            return errors.Count == 0
                ? null
                : Results.Json(new { message = "The given data was invalid.", errors }, statusCode: StatusCodes.Status422UnprocessableEntity);
        }

        public IResult With(int id, Func<Server, IResult> act) => Servers.TryGetValue(id, out var server) ? act(server) : NotFound();

        /// <summary>One page of a list, with a next link while more follow.</summary>
        public IResult Page<T>(HttpRequest request, IReadOnlyList<T> items, int? page)
        {
            var number = Math.Max(page ?? 1, 1);
            var next = items.Count > number * pageSize
                ? $"{request.Scheme}://{request.Host}{request.Path}" + QueryString.Create(request.Query
                    .Where(pair => pair.Key != "page")
                    .Select(pair => KeyValuePair.Create(pair.Key, (string?)pair.Value.ToString()))
                    .Append(KeyValuePair.Create("page", (string?)(number + 1).ToString())))
                : null;
            return Results.Json(new { Data = items.Skip((number - 1) * pageSize).Take(pageSize), Links = new { Next = next } });
        }

        public object Wire(Server server)
        {
            var plan = Find("plans", server.PlanId)!;
            var limits = plan["params"]!;
            // IsProcessing is always false and every change takes effect before the answer is
            // sent. A real panel runs changes as background tasks and reports the server as
            // processing until they end, so code that waits for a server to settle never has to
            // wait here.
            return new
            {
                server.Id, server.Name, server.Description, server.Status, IsProcessing = false,
                Specifications = new
                {
                    Disk = limits["disk"]!.GetValue<long>(), Ram = limits["ram"]!.GetValue<long>(), Vcpu = limits["vcpu"]!.GetValue<int>(),
                },
                IpAddresses = new
                {
                    Ipv4 = new[] { new { Ip = server.Ipv4, IsPrimary = true } },
                    Ipv6 = new[] { new { PrimaryIp = server.Ipv6, IsPrimary = true } },
                },
                Plan = new { Id = server.PlanId, Name = plan["name"]!.GetValue<string>() },
                Usage = new
                {
                    server.Cpu, Network = new { server.Incoming, server.Outgoing }, Disk = new { ActualSize = server.DiskUsed },
                },
            };
        }
    }
}
