// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Base;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>What a payment plugin derives from: the host's logger and the plugin's own settings.</summary>
public abstract class PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    protected ILogger Logger { get; } = logger;

    /// <summary>The plugin's own setting, kept by the host under <c>Plugins:{pluginId}:{key}</c>; null when unset.</summary>
    protected string? GetConfig(string key) => configuration[$"Plugins:{pluginId}:{key}"];
}
