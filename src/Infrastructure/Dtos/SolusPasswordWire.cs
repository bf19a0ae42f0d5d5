using System.Text.Json.Serialization;

using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Inner <c>data</c> object on a SolusVM password response. The password is
/// masked when the record is printed.
/// </summary>
internal sealed partial record SolusPasswordWire(
    [property: JsonPropertyName("password"), SecretMember] string? Password);
