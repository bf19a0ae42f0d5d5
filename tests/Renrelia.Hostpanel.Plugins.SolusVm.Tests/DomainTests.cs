/*
 * Unit tests for the plug-in's pure rules, run without any HTTP exchange. They cover how statuses
 * and bodies become failure reasons or exception kinds, how failures map to host refusals, and the
 * strict reading of ids, server names, SSH keys, cloud-init user data, service markers, status
 * words and endpoints. Each test pins accepted and rejected edge cases side by side, so a change
 * to any rule fails here first.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Tests;

/// <summary>The domain's rules: status mapping, identifiers, names, keys, markers and statuses.</summary>
public sealed class DomainTests
{
    /// <summary>
    /// 409 with a JSON body and 404 without one both get no reason, which shows a known status and
    /// a JSON body are each required.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, true, SolusFailure.NotFound)]
    [InlineData(HttpStatusCode.Unauthorized, true, SolusFailure.AccessDenied)]
    [InlineData(HttpStatusCode.Forbidden, true, SolusFailure.AccessDenied)]
    [InlineData(HttpStatusCode.UnprocessableEntity, true, SolusFailure.Rejected)]
    [InlineData(HttpStatusCode.Conflict, true, null)]
    [InlineData(HttpStatusCode.NotFound, false, null)]
    public void Only_the_documented_statuses_with_a_json_body_carry_a_reason(HttpStatusCode status, bool json, SolusFailure? failure) =>
        Assert.Equal(failure, SolusErrors.Classify(status, json));

    [Fact]
    public void A_failed_exchange_is_named_by_its_status_and_only_refusals_become_reasons()
    {
        Assert.Equal(SolusApiFailureKind.ServerError, SolusErrors.KindOf(HttpStatusCode.ServiceUnavailable));
        Assert.Equal(SolusApiFailureKind.RateLimited, SolusErrors.KindOf(HttpStatusCode.TooManyRequests));
        Assert.Equal(SolusApiFailureKind.Unexpected, SolusErrors.KindOf(HttpStatusCode.BadRequest));
        // AccessDenied and Rejected map to host refusals, while Unfinished has no refusal and
        // throws instead.
        Assert.Equal(PanelRefusalReason.CredentialRejected, SolusFailure.AccessDenied.ToRefusal());
        Assert.Equal(PanelRefusalReason.NameTaken, SolusFailure.Rejected.ToRefusal());
        Assert.Throws<SolusApiException>(() => SolusFailure.Unfinished.ToRefusal());
    }

    /// <summary>
    /// A failed read is asserted to leave 0, and "0" itself fails because the assertion ties
    /// success to id &gt; 0. Leading zeros, a sign, whitespace and 2147483648 (one past
    /// int.MaxValue) are all refused.
    /// </summary>
    [Theory]
    [InlineData("42", 42)]
    [InlineData("2147483647", int.MaxValue)]
    [InlineData("0", 0)]
    [InlineData("007", 0)]
    [InlineData("+5", 0)]
    [InlineData(" 5", 0)]
    [InlineData("2147483648", 0)]
    [InlineData("12345678901", 0)]
    [InlineData(null, 0)]
    public void An_id_is_read_only_in_its_canonical_spelling(string? text, int id)
    {
        Assert.Equal(id > 0, SolusIds.TryParse(text, out var read));
        Assert.Equal(id, read);
    }

    /// <summary>
    /// Dots between labels are allowed. Uppercase, an empty label, a hyphen at either end of a
    /// label, and non-ASCII letters are refused.
    /// </summary>
    [Theory]
    [InlineData("web-1.example", true)]
    [InlineData("Web1", false)]
    [InlineData("a..b", false)]
    [InlineData("-web", false)]
    [InlineData("web-", false)]
    [InlineData("wéb", false)]
    [InlineData("", false)]
    public void A_name_must_be_a_lowercase_dns_name(string name, bool valid) =>
        Assert.Equal(valid, SolusNames.IsValid(name));

    [Fact]
    public void A_name_keeps_to_the_dns_lengths()
    {
        Assert.True(SolusNames.IsValid(new string('a', 63)));
        Assert.False(SolusNames.IsValid(new string('a', 64)));
        // Four 63-letter labels joined by dots, plus one more letter, give a 256-character name
        // whose last label is 64 long.
        Assert.False(SolusNames.IsValid(string.Join('.', Enumerable.Repeat(new string('a', 63), 4)) + "a"));
    }

    /// <summary>
    /// Besides a missing key body or a type glued to other letters, a double quote or a newline is
    /// refused. The key ends up inside a quoted YAML line, as the next test shows.
    /// </summary>
    [Theory]
    [InlineData("ssh-ed25519 AAAA me@host", true)]
    [InlineData("ssh-rsa", false)]
    [InlineData("ssh-rsaX AAAA", false)]
    [InlineData("ssh-rsa AAAA\"x", false)]
    [InlineData("ssh-rsa AAAA\nx", false)]
    [InlineData("", false)]
    public void A_key_is_accepted_only_when_it_can_be_a_public_key(string key, bool valid) =>
        Assert.Equal(valid, SolusUserData.IsValidKey(key));

    [Fact]
    public void User_data_puts_the_key_on_root_and_there_is_none_without_a_key()
    {
        // "ssh-rsa " plus 16384 letters is 16392 characters, and it is refused.
        Assert.False(SolusUserData.IsValidKey("ssh-rsa " + new string('A', 16384)));
        Assert.Null(SolusUserData.For(null));
        Assert.Equal("#cloud-config\nusers:\n  - name: root\n    ssh_authorized_keys:\n      - \"ssh-rsa AAAA\"\n",
            SolusUserData.For("ssh-rsa AAAA"));
    }

    [Fact]
    public void A_server_belongs_to_the_service_its_description_names_exactly()
    {
        // The match is on the whole number, so service 4 does not own the marker of service 42
        // even though "hostpanel-service-4" is a prefix of it. A null description owns nothing.
        Assert.True(SolusServiceMarker.IsOwnedBy("hostpanel-service-42", 42));
        Assert.False(SolusServiceMarker.IsOwnedBy("hostpanel-service-42", 4));
        Assert.False(SolusServiceMarker.IsOwnedBy(null, 42));
    }

    [Fact]
    public void Only_the_exact_status_words_are_read_and_only_settled_ones_give_a_power_state()
    {
        // Status words are case-sensitive: "Started" reads as Unknown.
        Assert.Equal(SolusServerStatus.NotExist, SolusStatuses.Read("not exist"));
        Assert.Equal(SolusServerStatus.Unknown, SolusStatuses.Read("Started"));
        // A processing server has no power state unless the flag passed in is true, which gives
        // Suspended. The same server once stopped reads as Off.
        var server = new SolusServer(1, "web", "", SolusServerStatus.Processing, true, 1, null, null, null, null, null, null, null);
        Assert.Null(server.PowerStateWhen(false));
        Assert.Equal(VirtualServerPowerState.Suspended, server.PowerStateWhen(true));
        Assert.False(server.IsSettled);
        Assert.Equal(VirtualServerPowerState.Off, (server with { Status = SolusServerStatus.Stopped }).PowerStateWhen(false));
    }

    [Fact]
    public void An_endpoint_is_https_under_the_api_prefix_with_escaped_arguments_and_a_hidden_token()
    {
        // The padded host is trimmed and https is used. Both the query key and the value are
        // percent-escaped under /api/v1.
        var endpoint = SolusEndpoint.TryCreate(new PanelServerConnection(" panel.example ", null, true, "secret"))!;

        Assert.Equal("https://panel.example/api/v1/servers?a%20b=x%26y",
            endpoint.Resolve("servers", [new("a b", "x&y")]).AbsoluteUri);
        Assert.DoesNotContain("secret", endpoint.ToString());
        // An enum value outside the defined marks, here 9, throws rather than producing a key.
        Assert.Throws<ArgumentOutOfRangeException>(() => SolusMarkKeys.For(1, (SolusMark)9));
    }
}
