// Stand-in for the Hostpanel plug-in SDK, which can't be had here: only the members the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a provisioning plug-in: its logger and its settings group.</summary>
public abstract class ProvisioningProviderBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>A setting of the plug-in's own group, e.g. <c>solusvm:location</c>.</summary>
    protected string? GetConfig(string key) => _configuration[$"{_pluginId}:{key}"];
}
