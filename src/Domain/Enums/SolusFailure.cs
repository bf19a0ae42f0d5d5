namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

/// <summary>
/// What went wrong talking to the panel.
/// </summary>
public enum SolusFailure
{
    /// <summary>
    /// Values start at 1, so default(SolusFailure) is no named failure.
    /// </summary>
    NotFound = 1,
    AccessDenied = 2,
    Rejected = 3,
    Unfinished = 4,
}
