// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A saved means of payment a gateway may report; the PayU plugin reports none.</summary>
public sealed record StoredCredential(string Reference);
