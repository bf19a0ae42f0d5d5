using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>The custom-data field names HostPanel stores through the create request's key-value channel.</summary>
/// <remarks>
///     Custom data is the only write channel the panel offers for these marks: the server
///     documents no dedicated field for either, and a POST answers
///     <c>422</c> → <see cref="SolusFailure.Rejected"/> when the create names a field outside its
///     documented set.
/// </remarks>
public static class SolusMarkKeys
{
    /// <summary>The value written for a set bit; a clear bit is an absent field, never an emptied one.</summary>
    public const string SetValue = "1";

    /// <summary>The custom-data field name of one server's mark.</summary>
    /// <param name="id">The panel's server identifier, in canonical spelling.</param>
    /// <param name="mark">The option-controlled state the field holds.</param>
    /// <returns>The field name for that server and mark.</returns>
    public static string For(int id, SolusMark mark)
    {
        // Only the two defined marks have a field. Any other value, such as a cast integer, throws
        // instead of producing a key.
        var name = mark switch
        {
            SolusMark.Suspended => "suspended",
            SolusMark.Reinstalling => "reinstalling",
            _ => throw new ArgumentOutOfRangeException(nameof(mark), "Unknown mark."),
        };

        // For example, server 42 suspended gives "server:42:suspended". The canonical spelling
        // keeps one key per server and mark.
        return $"server:{SolusIds.Format(id)}:{name}";
    }
}
