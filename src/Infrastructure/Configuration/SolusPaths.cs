using Renrelia.Hostpanel.Plugins.SolusVm.Domain;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

/// <summary>The path from <see cref="SolusEndpoint.BaseAddress">the panel root</see> of each endpoint.</summary>
/// <remarks>
///     A query always names its arguments, POST writes included.
/// </remarks>
public static class SolusPaths
{
    /// <summary>The path prefix every endpoint lives under.</summary>
    public const string Prefix = "api/v1";

    /// <summary>The server collection and the create request.</summary>
    public const string Servers = "servers";

    /// <summary>The plan collection.</summary>
    public const string Plans = "plans";

    /// <summary>The operating-system-version collection.</summary>
    public const string OsImages = "os_images";

    /// <summary>The location collection.</summary>
    public const string Locations = "locations";

    /// <summary>The boot action, a POST.</summary>
    public const string Start = "start";

    /// <summary>The halt action, a POST.</summary>
    public const string Stop = "stop";

    /// <summary>The reboot action, a POST.</summary>
    public const string Restart = "restart";

    /// <summary>The resize action, a POST.</summary>
    public const string Resize = "resize";

    /// <summary>The reinstall action, a POST.</summary>
    public const string Reinstall = "reinstall";

    /// <summary>The access-secret replacement action, a POST.</summary>
    public const string ResetPassword = "reset_password";

    /// <summary>The VNC console action, a POST.</summary>
    public const string Console = "vnc_up";

    /// <summary>The path of one server.</summary>
    /// <param name="id">The server's panel identifier.</param>
    /// <returns>The path beneath <see cref="Servers">the collection</see>.</returns>
    public static string Server(int id) => $"{Servers}/{SolusIds.Format(id)}";

    /// <summary>The path of one server's action.</summary>
    /// <param name="id">The server's panel identifier.</param>
    /// <param name="action">The action segment, from the paths above.</param>
    /// <returns>The path of that action on that server.</returns>
    public static string ServerAction(int id, string action) => $"{Server(id)}/{action}";
}
