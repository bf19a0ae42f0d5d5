namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

/// <summary>
/// The state of a SolusVM server.
/// </summary>
public enum SolusServerStatus
{
    /// <summary>
    /// Unknown is 1, not 0, so an unset status matches no member.
    /// </summary>
    Unknown = 1,
    NotExist = 2,
    Processing = 3,
    Started = 4,
    Stopped = 5,
    Unavailable = 6,
}
