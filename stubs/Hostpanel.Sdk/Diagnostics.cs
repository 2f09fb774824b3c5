// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a member the host keeps out of its logs.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretMemberAttribute : Attribute;
