using Hostpanel.Sdk.Plugins.Diagnostics;
 
namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;
 
/// <summary>The validated, ready-to-send form of one create request.</summary>
/// <param name="Name">The operator-chosen name; always a valid DNS name.</param>
/// <param name="PlanId">The panel's plan identifier; a positive integer.</param>
/// <param name="LocationId">The panel's location identifier; a positive integer.</param>
/// <param name="OsVersionId">The panel's operating-system-version identifier; a positive integer.</param>
/// <param name="Password">The access secret handed to the panel alongside the create.</param>
/// <param name="ServiceId">The HostPanel service identifier, written as a placement custom-data field.</param>
/// <param name="UserData">Optional cloud-init user data base64, written as a placement custom-data field.</param>
[RedactionParticipant]
public sealed record SolusNewServer(
    string Name,
    int PlanId,
    int LocationId,
    int OsVersionId,
    [property: SecretMember]
    string? Password,
    int ServiceId,
    string? UserData);
