namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

/// <summary>
/// What went wrong talking to the SolusVM API.
/// </summary>
public enum SolusApiFailureKind
{
    /// <summary>An unrecognised status, a malformed body, or an error code nothing else names.</summary>
    Unexpected = 1,

    /// <summary>
    /// Too many requests. Worth retrying shortly.
    /// </summary>
    RateLimited = 2,

    /// <summary>A 5xx from the panel.</summary>
    ServerError = 3,

    /// <summary>DNS, refused connection or TLS failure. Nothing reached the panel.</summary>
    Unreachable = 4,

    /// <summary>No answer within the timeout.</summary>
    TimedOut = 5,

    /// <summary>
    /// The outcome of the request could not be settled.
    /// </summary>
    Unsettled = 6,
}
