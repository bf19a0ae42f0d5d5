namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>
///     The root key a server is ordered with, made into the user data SolusVM can run.
/// </summary>
/// <remarks>
///     SolusVM takes user data as text the guest's provisioning system reads. The key is sent as a
///     cloud-config that puts it on root.
/// </remarks>
public static class SolusUserData
{
    private const int MaxKeyLength = 16384;

    /// <summary>
    /// Each type ends in a space, so a bare "ssh-rsa" or "ssh-rsaX" fails the prefix check.
    /// </summary>
    private static readonly string[] KeyTypes =
    [
        "ssh-ed25519 ",
        "ssh-rsa ",
        "ecdsa-sha2-nistp256 ",
        "ecdsa-sha2-nistp384 ",
        "ecdsa-sha2-nistp521 ",
        "sk-ssh-ed25519@openssh.com ",
        "sk-ecdsa-sha2-nistp256@openssh.com ",
    ];

    /// <summary>
    ///     Refuses what could never be a public key -- empty, oversized, or not a key at all.
    /// </summary>
    /// <remarks>
    ///     Only printable characters other than quotes and backslashes pass, so an accepted key can
    ///     be placed into the document (see <see cref="For" />) as it is.
    /// </remarks>
    public static bool IsValidKey(string key)
    {
        // Short-circuits left to right, so an oversized key is refused before any character scan;
        // an empty key fails the prefix check.
        return key.Length <= MaxKeyLength
               && key.All(c => c is >= ' ' and <= '~' && c != '"' && c != '\\')
               && KeyTypes.Any(type => key.StartsWith(type, StringComparison.Ordinal));
    }

    /// <summary>
    ///     The cloud-config that puts the key on root -- or <c>null</c> when there is no key.
    /// </summary>
    /// <remarks>
    ///     Pasted straight into the template rather than built with a YAML library: the key is the
    ///     whole of the document already, and a valid key has no quotes and no newlines.
    /// </remarks>
    public static string? For(string? key)
    {
        // No validation happens here; only a key that passed IsValidKey is known to sit safely
        // inside the quotes.
        if (key == null)
        {
            return null;
        }

        return "#cloud-config\n" +
               "users:\n" +
               "  - name: root\n" +
               "    ssh_authorized_keys:\n" +
               "      - \"" + key + "\"\n";
    }
}
