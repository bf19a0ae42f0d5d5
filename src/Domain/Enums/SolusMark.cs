namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

/// <summary>
/// A record this plugin leaves on a SolusVM server to remember an outcome until the account
/// changes. How it is kept is the implementation's business rather than the caller's.
/// </summary>
public enum SolusMark
{
    /// <summary>The account has been suspended and its server stopped.</summary>
    Suspended = 1,

    /// <summary>The OS is being reinstalled.</summary>
    Reinstalling = 2,
}
