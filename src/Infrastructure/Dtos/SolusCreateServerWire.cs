using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// One POST /servers body. The password is masked when the record is printed, and user_data is left
/// out of the body when it is null.
/// </summary>
internal sealed partial record SolusCreateServerWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("password")][property: SecretMember] string Password,
    [property: JsonPropertyName("plan")] int Plan,
    [property: JsonPropertyName("location")] int Location,
    [property: JsonPropertyName("os")] int Os,
    [property: JsonPropertyName("user_data")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? UserData);
