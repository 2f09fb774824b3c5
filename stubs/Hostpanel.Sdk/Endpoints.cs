// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plugin that answers calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>A request the host routed to the plugin: the route's name and the posted form fields.</summary>
public sealed record PluginCall(string Route, IReadOnlyDictionary<string, string> Form);

/// <summary>The plugin's answer: an HTTP status, where to send the browser, and the order it names.</summary>
public sealed record PluginReply(int StatusCode, string? RedirectUrl = null, string? OrderId = null);
