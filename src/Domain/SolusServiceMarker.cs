using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>
///     The description the module stamps on the virtual server it creates for a service.
/// </summary>
/// <remarks>
///     It is how a server is proven to belong to the service that asked for it: an account
///     holds more than one service, and a server saved against the wrong one would be suspended
///     when someone else's invoice was unpaid.
/// </remarks>
public static class SolusServiceMarker
{
    public const string Prefix = "hostpanel-service-";

    public static string For(int serviceId)
    {
        // Invariant culture keeps the digits the same on any host; service 42 gives
        // "hostpanel-service-42".
        return Prefix + serviceId.ToString(CultureInfo.InvariantCulture);
    }

    public static bool IsOwnedBy(string? description, int serviceId)
    {
        // Exact ordinal match: service 4 does not own "hostpanel-service-42", and a null
        // description owns nothing.
        return string.Equals(description, For(serviceId), StringComparison.Ordinal);
    }
}
