// The example host: it plays the part of the Hostpanel control panel, which can't be had here. It
// builds the real plug-in, points it at the SolusVM stand-in on this machine and, for each command
// line read from standard input, runs one provider job and prints its result.
using System.Collections;
using Hostpanel.Example;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.SolusVm.Application;

// The settings come from example.json in the build output folder, so the host finds them from any
// working directory. The panel port and useSsl must be present and must parse, or int.Parse and
// bool.Parse throw here, before any command is read.
var configuration = new ConfigurationBuilder()
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("example.json")
    .Build();
// Every level from Trace up goes to standard error, so log lines never mix with the echoed
// commands and results on standard output.
using var logging = LoggerFactory.Create(log => log.AddConfiguration(configuration.GetSection("Logging")).AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
var provider = new SolusProvisioningProvider(configuration, logging.CreateLogger<SolusProvisioningProvider>(),
    new PinnedTransport(configuration["panel:certificateFile"]!), new MemoryPluginStore());
// This one connection serves every command below, and the catalog wraps the same connection for
// the images, plans and locations listings.
var server = new PanelServerConnection(configuration["panel:hostname"], int.Parse(configuration["panel:port"]!),
    bool.Parse(configuration["panel:useSsl"]!), configuration["panel:apiToken"]);
var catalog = new VirtualServerCatalogContext(server);
// A service's ProvisioningRef is what its create answered, as the host would remember it.
var references = new Dictionary<int, string?>();

// ReadLine gives null at the end of input, which ends the loop. Each other line runs at most one
// command.
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A line of only spaces splits to zero words. It is skipped without an echo, as is a line
    // whose first word starts with '#', so an input script can carry comments.
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }

    // The echo comes before the result, so each result or error shows under the command that
    // produced it.
    Console.WriteLine("> " + line);
    // Any exception prints only its message and the loop goes on. That includes an unknown
    // command, a service id that does not parse, or too few words, such as a create with fewer
    // than six words indexing past the array.
    try
    {
        Console.WriteLine(Show(await RunAsync(words)));
    }
    catch (Exception exception)
    {
        Console.WriteLine($"error: {exception.Message}");
    }
}

async Task<object> RunAsync(string[] words)
{
    // Account is a local function, so commands that take no service (images, plans, locations,
    // test, servers) never read words[1]. The reference is whatever the last successful create in
    // this process stored for that service id, or null if none did.
    PanelAccountContext Account() => words.Length > 1 && int.TryParse(words[1], out var serviceId)
        ? new PanelAccountContext(server, new PanelService(serviceId, references.GetValueOrDefault(serviceId)))
        : throw new ArgumentException($"{words[0]} needs a service id");
    // The words after the fixed arguments are joined back with spaces, because an SSH public key
    // contains spaces. Create has seven fixed words and every other command three. For example,
    // "rebuild 5 9 ssh-ed25519 AAAA me@host" gives the key "ssh-ed25519 AAAA me@host". With
    // nothing left over the join is empty, so the key is null.
    var key = string.Join(' ', words.Skip(words[0] == "create" ? 7 : 3)) is { Length: > 0 } text ? text : null;
    switch (words[0])
    {
        case "create":
            var account = Account();
            // The plan is passed by name only, with cores, memory and disk left null. A location
            // of "-", or none at all, becomes null.
            var created = await provider.CreateServerAsync(new VirtualServerCreateContext(server, account.Service,
                words[2], new VirtualServerPlan(words[3], null, null, null), words[4], words[5],
                words.Length > 6 && words[6] != "-" ? words[6] : null, key), default);
            // Only a create that returned a value records its reference. A refused create leaves
            // any earlier reference for that service in place.
            if (created.Value is { } instance)
            {
                references[account.Service.ServiceId] = instance.ProvisioningRef;
            }

            return created;
        case "start": return await provider.StartServerAsync(Account(), default);
        case "stop": return await provider.StopServerAsync(Account(), default);
        case "poweroff": return await provider.PowerOffServerAsync(Account(), default);
        case "reboot": return await provider.RebootServerAsync(Account(), default);
        case "suspend": return await provider.SuspendServerAsync(new PanelSuspendContext(server, Account().Service), default);
        case "unsuspend": return await provider.UnsuspendServerAsync(Account(), default);
        case "terminate": return await provider.TerminateServerAsync(new PanelTerminateContext(server, Account().Service), default);
        case "rebuild":
            return await provider.RebuildServerAsync(new VirtualServerRebuildContext(server, Account().Service, words[2], key), default);
        case "plan":
            return await provider.ChangePlanAsync(
                new PanelChangePackageContext(server, Account().Service, new PanelPackage(words[2])), default);
        case "password":
            return await provider.ResetRootPasswordAsync(new PanelChangePasswordContext(server, Account().Service), default);
        case "console": return await provider.CreateConsoleSessionAsync(Account(), default);
        case "usage": return await provider.GetServerUsageAsync(Account(), default);
        case "images": return await provider.ListImagesAsync(catalog, default);
        case "plans": return await provider.ListPlansAsync(catalog, default);
        case "locations": return await provider.ListLocationsAsync(catalog, default);
        case "test": return await provider.TestServerConnectionAsync(new PanelTestConnectionContext(server), default);
        case "servers":
            // The optional second word is the cursor. ElementAtOrDefault gives null when it is
            // absent, so a bare "servers" lists from the start.
            return await provider.ListServersAsync(new PanelListAccountsContext(server, words.ElementAtOrDefault(1)), default);
        default:
            throw new ArgumentException("unknown command; commands: create SERVICE NAME PLAN IMAGE PASSWORD [LOCATION|-] [SSH KEY], "
                   + "start|stop|poweroff|reboot|suspend|unsuspend|terminate|password|console|usage SERVICE, "
                   + "rebuild SERVICE IMAGE [SSH KEY], plan SERVICE PLAN, images, plans, locations, test, servers [CURSOR]");
    }
}

// A result prints as itself, and each list it holds one item a line, indented under it.
static string Show(object result, string indent = "")
{
    var lines = new List<string> { indent + result };
    foreach (var property in result.GetType().GetProperties())
    {
        // A string result is never walked, so its indexed Chars property is never read: GetValue
        // on an indexer with no index throws. A string-valued property is also not treated as a
        // list of characters.
        if (result is not string && property.GetValue(result) is IEnumerable items and not string)
        {
            // Each item is shown recursively, two spaces deeper, so a list inside a listed item
            // indents further still.
            lines.AddRange(items.Cast<object>().Select(item => Show(item, indent + "  ")));
        }
    }

    return string.Join(Environment.NewLine, lines);
}
