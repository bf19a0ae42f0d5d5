// Stand-in for the Hostpanel plug-in SDK, which can't be had here: only the members the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PanelRefusalReason
{
    Unknown,
    PackageNotResolvable,
    ImageNotResolvable,
    InvalidRootPassword,
    LocationNotResolvable,
    ServiceSuspended,
    Suspended,
    ContainerStopped,
    NotConfigured,
    CredentialRejected,
    NameTaken,
    ServerNotFound,
    InvalidCursor,
}

/// <summary>What a panel did with a request.</summary>
public enum PanelOutcome
{
    Done,
    AlreadyDone,
    Pending,
    Refused,
}

public enum PanelConnectionOutcome
{
    Connected,
    AuthenticationFailed,
    Unreachable,
    TimedOut,
    ServerError,
    RateLimited,
    UnexpectedResponse,
}

public enum VirtualServerPowerState
{
    Running,
    Off,
    Suspended,
}
