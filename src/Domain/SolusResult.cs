using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
 
namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;
 
/// <summary>The settled answer to one panel operation.</summary>
/// <param name="Failure">The reason a failed response carried; <c>null</c> on success.</param>
/// <remarks>
///     A panel refusal is an honest result, exactly as HostPanel's own contract treats one.
/// </remarks>
public sealed record SolusResult(SolusFailure? Failure)
{
    /// <summary>The result of an operation the panel accepted.</summary>
    /// <returns>A successful result.</returns>
    public static SolusResult Accept() => new((SolusFailure?)null);
 
    /// <summary>The result of an operation the panel refused.</summary>
    /// <param name="failure">The reason the panel gave.</param>
    /// <returns>The refused result carrying the reason.</returns>
    public static SolusResult Fail(SolusFailure failure) => new(failure);
}
