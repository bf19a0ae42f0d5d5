using System.Linq;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

/// <summary>The validated endpoint of one SolusVM panel. A panel is addressed at <c>api/v1</c>.</summary>
public sealed class SolusEndpoint
{
    /// <summary>The bearer scheme of every request the panel receives.</summary>
    private const string BearerScheme = "Bearer";

    /// <summary>The HTTPS port used when the connection names none.</summary>
    private const int DefaultPort = 443;

    /// <summary>The top of the TCP port range.</summary>
    private const int MaxPort = 65535;

    /// <summary>The separator between query arguments.</summary>
    private const string ArgumentSeparator = "&";

    /// <summary>The separator between an argument's name and its value.</summary>
    private const string ValueSeparator = "=";

    /// <summary>The panel's bearer token; kept off the log surface by <see cref="ToString"/>.</summary>
    private readonly string _token;

    private SolusEndpoint(Uri baseAddress, string token)
    {
        BaseAddress = baseAddress;
        _token = token;
    }

    /// <summary>The scheme and authority every request is addressed to, ending at the port.</summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// Validates the panel's coordinates under its own rules; <c>null</c> is refused before any
    /// request, because the contract permits neither a cleartext channel nor one without identity.
    /// </summary>
    /// <param name="server">The panel the spec names; its protocol must be the secure one.</param>
    /// <returns>The endpoint, or <c>null</c> where any coordinate is unusable.</returns>
    public static SolusEndpoint? TryCreate(PanelServerConnection server)
    {
        // The token must be non-blank before its characters are scanned. The short-circuit makes
        // the null-forgiving read below safe only after that check passes.
        if (!server.UseSsl || string.IsNullOrWhiteSpace(server.ApiToken)
            || server.ApiToken!.Any(IsUnsafeInHeader))
        {
            return null;
        }

        // The host is trimmed before the check, and the trimmed form is what the address is built
        // from.
        var host = server.Hostname?.Trim();
        // CheckHostName reports Unknown for anything that is neither a DNS name nor an IPv4 or
        // IPv6 literal.
        if (string.IsNullOrEmpty(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            return null;
        }

        // A missing port falls back to 443. An explicit 0 or a value above 65535 is refused, not
        // clamped.
        var port = server.Port ?? DefaultPort;
        if (port is < 1 or > MaxPort)
        {
            return null;
        }

        // The token is a header value, which the transport forbids from carrying a control
        // character or whitespace; a panel whose secret carries either could only ever fail, so it
        // is refused here rather than discovered on the wire.
        return new SolusEndpoint(new UriBuilder(Uri.UriSchemeHttps, host, port).Uri, server.ApiToken!);
    }

    /// <summary>Addresses one panel request; a <c>POST</c> still names its arguments in the query.</summary>
    /// <param name="path">The endpoint path, from <see cref="SolusPaths"/>.</param>
    /// <param name="query">The ordered query arguments; names and values are escaped.</param>
    /// <returns>The absolute URI of the request.</returns>
    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Each name and value is percent-escaped so that an '&' or '=' inside one cannot split an
        // argument. For example, key "a b" with value "x&y" becomes a%20b=x%26y. An empty sequence
        // gives an empty query.
        var queryString = string.Join(
            ArgumentSeparator,
            query.Select(static pair => Uri.EscapeDataString(pair.Key) + ValueSeparator
                + Uri.EscapeDataString(pair.Value)));

        // Setting Path replaces any path on the base, so requests always go under the api/v1
        // prefix.
        return new UriBuilder(BaseAddress)
        {
            Path = $"/{SolusPaths.Prefix}/{path}",
            Query = queryString,
        }.Uri;
    }

    /// <summary>The bearer header every request carries.</summary>
    /// <returns>The <c>Authorization</c> header value.</returns>
    public AuthenticationHeaderValue Authorization() =>
        new(BearerScheme, _token);

    /// <inheritdoc />
    /// <remarks>The bearer token is redacted — a panel URL in a log line is a closed path.</remarks>
    public override string ToString() => $"SolusEndpoint {{ BaseAddress = {BaseAddress}, Token = *** }}";

    /// <summary>Whether a character closes the header line of a token.</summary>
    /// <param name="character">The character of the token.</param>
    /// <returns><c>true</c> for whitespace and control characters.</returns>
    private static bool IsUnsafeInHeader(char character) =>
        char.IsWhiteSpace(character) || char.IsControl(character);
}
