using System.Globalization;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>The canonical spelling of a panel identifier: decimal, no sign, no leading zero.</summary>
public static class SolusIds
{
    /// <summary>The longest spelling a positive 32-bit identifier has; longer is never accepted.</summary>
    private const int MaxDigits = 10;

    /// <summary>Reads one spelling that is exactly what <see cref="Format"/> would write.</summary>
    /// <param name="text">The text to read.</param>
    /// <param name="id">The identifier read; zero on failure.</param>
    /// <returns><c>true</c> when the text is one canonical positive decimal within range.</returns>
    public static bool TryParse(string? text, out int id)
    {
        // Set first so that every failing path leaves zero.
        id = 0;
        // The shape checks reject "+5", " 5", "007" and "0". Ten digits still admit values above
        // int.MaxValue, and int.TryParse refuses those.
        if (string.IsNullOrEmpty(text) || text.Length > MaxDigits
            || text[0] == '0' || !text.All(char.IsAsciiDigit))
        {
            return false;
        }

        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
    }

    /// <summary>Writes an identifier.</summary>
    /// <param name="id">The identifier.</param>
    /// <returns>Its decimal spelling.</returns>
    public static string Format(int id) => id.ToString(CultureInfo.InvariantCulture);
}
