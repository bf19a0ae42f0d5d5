/*
 * Holds one readable name for each of the fifteen operations ISolusApi declares, as const strings
 * so they also work in switch cases and attribute arguments.
 */
namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

/// <summary>The SolusVM API operations this plugin calls, by name.</summary>
public static class SolusOperations
{
    public const string GetServer = "get server";
    public const string ListServers = "list servers";
    /// <summary>
    /// Pairs with FindServersByNameAsync, which searches by name, unlike ListServers, which pages
    /// through every server.
    /// </summary>
    public const string FindServers = "find servers";
    public const string ListPlans = "list plans";
    /// <summary>
    /// Its text says "os images", unlike the constant's own name.
    /// </summary>
    public const string ListImages = "list os images";
    public const string ListLocations = "list locations";
    public const string CreateServer = "create server";
    public const string DeleteServer = "delete server";
    public const string Start = "start";
    public const string Stop = "stop";
    public const string Restart = "restart";
    public const string Resize = "resize";
    public const string Reinstall = "reinstall";
    public const string ResetPassword = "reset password";
    public const string OpenConsole = "open console";
}
