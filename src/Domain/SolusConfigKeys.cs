namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>
/// Names of the module settings this plugin reads from a product's module config.
/// </summary>
public static class SolusConfigKeys
{
    /// <summary>
    /// Must match the setting's name in the module config exactly.
    /// </summary>
    public const string Location = "location";
}
