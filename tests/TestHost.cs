namespace Renrelia.Plugins.PayU.Tests;

using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PayUStandIn;

/// <summary>The plugin as the host creates it, with the PayU stand-in behind its client factory.</summary>
internal sealed class TestHost
{
    public const string Key = "merchantkey";
    public const string Salt = "merchantsalt";
    public const string ReturnUrl = "https://panel.example/orders/return";
    public const string CallbackUrl = "https://panel.example/plugins/payu/return";

    public TestHost(PayUServer? payU = null, params (string Name, string? Value)[] settings)
    {
        var values = new Dictionary<string, string?>
        {
            ["Plugins:payu:MerchantKey"] = Key,
            ["Plugins:payu:Salt"] = Salt,
            ["Plugins:payu:Region"] = "India",
            ["Plugins:payu:Environment"] = "Test",
        };
        foreach (var (name, value) in settings)
        {
            values[$"Plugins:payu:{name}"] = value;
        }

        PayU = payU ?? new PayUServer(Key, Salt);
        Plugin = new PayUPaymentPlugin(
            new ConfigurationBuilder().AddInMemoryCollection(values).Build(),
            NullLogger<PayUPaymentPlugin>.Instance,
            PayU,
            Store,
            TimeProvider.System);
    }

    public PayUServer PayU { get; }

    /// <summary>
    /// Property initializers run before the constructor body, so Store is already set when it is
    /// passed to the plugin.
    /// </summary>
    public InMemoryPluginStore Store { get; } = new(TimeProvider.System);

    public PayUPaymentPlugin Plugin { get; }

    /// <summary>
    /// 49900 minor units, which the checkout form shows as "499.00".
    /// </summary>
    public static PaymentInstruction Instruction(string order, string? currency = "356", string returnUrl = ReturnUrl) =>
        new(order, 49900, currency, "Hosting plan", "Asha", "asha@example.in", "9876543210", returnUrl, CallbackUrl);

    /// <summary>Creates a payment and has the customer's browser post its form to the stand-in.</summary>
    public async Task<IReadOnlyDictionary<string, string>> PayAsync(string order, bool paid = true)
    {
        var session = await Plugin.CreatePaymentAsync(Instruction(order), default);
        // Checkout takes the place of the browser's post, and the reply is what PayU sends back to
        // surl or furl.
        return PayU.Checkout(session.FormFields, paid);
    }

    public static string Sha512(string text) => Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
}
