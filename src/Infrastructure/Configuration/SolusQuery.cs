namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

/// <summary>
/// Names of the query parameters the SolusVM API expects.
/// </summary>
public static class SolusQuery
{
    public const string Page = "page";
    /// <summary>
    /// The brackets are part of the parameter name and must survive URL encoding.
    /// </summary>
    public const string Search = "filter[search]";
}
