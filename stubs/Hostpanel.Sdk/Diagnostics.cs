// Stand-in for the Hostpanel plug-in SDK, which can't be had here: markers only.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a member the host's logs must not show.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
public sealed class SecretMemberAttribute : Attribute;

/// <summary>Marks a type whose secret members the host's logs redact.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RedactionParticipantAttribute : Attribute;
