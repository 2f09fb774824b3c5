namespace Renrelia.Plugins.PayU.Checkout;

using System.Collections.ObjectModel;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Plugins.PayU.Configuration;
using Renrelia.Plugins.PayU.Gateway;
using Renrelia.Plugins.PayU.Security;

/// <summary>
/// The Hosted Checkout form the customer's browser posts to PayU: the signed fields, and the
/// payment address they go to. The order number is PayU's transaction id.
/// </summary>
internal sealed class PayUCheckoutForm : ReadOnlyDictionary<string, string>
{
    private PayUCheckoutForm(string action, IDictionary<string, string> fields)
        : base(fields)
    {
        Action = action;
    }

    /// <summary>The environment's payment address.</summary>
    public string Action { get; }

    public static PayUCheckoutForm Build(PaymentInstruction instruction, PayUSettings settings, PayUEndpoints endpoints)
    {
        var amount = PluginMoney.ToDecimalText(instruction.AmountMinor, PayUStatusMapper.RupeeNumeric);

        // PayU brings the browser back to the plugin's own route whatever the outcome; the
        // host's return address is kept server-side.
        var fields = new Dictionary<string, string>
        {
            ["key"] = settings.MerchantKey,
            ["txnid"] = instruction.OrderNumber,
            ["amount"] = amount,
            ["productinfo"] = instruction.Description,
            ["firstname"] = instruction.FirstName,
            ["email"] = instruction.Email,
            ["phone"] = instruction.Phone ?? string.Empty,
            ["surl"] = instruction.CallbackUrl,
            ["furl"] = instruction.CallbackUrl,
            ["hash"] = PayUHash.ForPaymentRequest(
                settings.MerchantKey,
                instruction.OrderNumber,
                amount,
                instruction.Description,
                instruction.FirstName,
                instruction.Email,
                settings.Salt),
        };

        return new PayUCheckoutForm(endpoints.Payment.AbsoluteUri, fields);
    }
}
