using System.Linq;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>DNS-name rules for the panel's server names.</summary>
public static class SolusNames
{
    /// <summary>The longest name a DNS name may be, in bytes including the dots between labels.</summary>
    private const int MaxLength = 253;

    /// <summary>The longest a single label may be.</summary>
    private const int MaxLabelLength = 63;

    /// <summary>Whether a name is a valid DNS name under its rules; byte-for-byte, never normalized.</summary>
    /// <param name="name">The name to test.</param>
    /// <returns><c>true</c> when the whole name and every label of it satisfies the rules.</returns>
    /// <remarks>
    ///     The whole name, dots included, keeps to 253 bytes; each label keeps to 63, starts and ends
    ///     with a lowercase letter or a digit, and carries only those and hyphen between.
    /// </remarks>
    public static bool IsValid(string name)
    {
        // Length counts UTF-16 characters, but any non-ASCII character fails the label check. For
        // an accepted name, characters and bytes are therefore equal.
        if (string.IsNullOrEmpty(name) || name.Length > MaxLength)
        {
            return false;
        }

        // Split keeps empty pieces, so a leading, trailing or doubled dot gives an empty label and
        // fails. "a..b" is refused.
        return name.Split('.').All(IsValidLabel);
    }

    /// <summary>Whether one dot-separated label keeps to the rules.</summary>
    /// <param name="label">The label text.</param>
    /// <returns><c>true</c> when the label is a valid one.</returns>
    private static bool IsValidLabel(string label)
    {
        if (label.Length is 0 or > MaxLabelLength || label[0] is '-' || label[^1] is '-')
        {
            return false;
        }

        // Uppercase is refused, not lowered, so "Web1" fails while "web1" passes.
        return label.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');
    }
}
