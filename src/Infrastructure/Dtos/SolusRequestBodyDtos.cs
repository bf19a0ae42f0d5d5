using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

/// <summary>
/// Wire record for the request body of <c>POST /api/v1/servers/{id}/reinstall</c>.
/// Snake-case keys. <c>user_data</c> is omitted from the body when the
/// caller does not supply cloud-init content.
/// </summary>
/// <param name="Os">OS version id, serialised as a JSON number.</param>
/// <param name="UserData">Cloud-init payload. Omitted when null.</param>
internal sealed record SolusReinstallWire(
    [property: JsonPropertyName("os")] int Os,
    [property: JsonPropertyName("user_data"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UserData);

/// <summary>
/// Wire record for the request body of <c>POST /api/v1/servers/{id}/reset_password</c>.
/// Single snake-case boolean, <c>send_password_to_current_user</c>.
/// </summary>
/// <param name="SendPasswordToCurrentUser">Notification switch — true asks
/// SolusVM to deliver the new password to the current user.</param>
internal sealed record SolusResetPasswordWire(
    [property: JsonPropertyName("send_password_to_current_user")] bool SendPasswordToCurrentUser);

/// <summary>
/// Wire record for the request body of <c>POST /api/v1/servers/{id}/resize</c>.
/// Snake-case keys.
/// </summary>
/// <param name="PlanId">Target plan id (the wire expects the integer
/// id, not the name).</param>
/// <param name="PreserveDisk">Policy flag controlling whether the
/// existing disk is preserved.</param>
internal sealed record SolusResizeWire(
    [property: JsonPropertyName("plan_id")] int PlanId,
    [property: JsonPropertyName("preserve_disk")] bool PreserveDisk);

/// <summary>
/// Wire record for the request body of <c>POST /api/v1/servers/{id}/stop</c>.
/// Single snake-case boolean, <c>force</c>.
/// </summary>
/// <param name="Force">Operator forces stop without graceful OS-level
/// shutdown.</param>
internal sealed record SolusStopWire(
    [property: JsonPropertyName("force")] bool Force);
