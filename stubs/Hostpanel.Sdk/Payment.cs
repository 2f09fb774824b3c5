// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Plugins.Payment;

using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A payment plugin the host calls.</summary>
public interface IPaymentGatewayPlugin
{
    /// <summary>The ISO 4217 numeric code the plugin settles in.</summary>
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Sends a refund; answers the reference it goes by.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A payment plugin whose refunds finish later and can be asked about.</summary>
public interface IPaymentRefundStatePlugin : IPaymentGatewayPlugin
{
    Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct);

    Task<PaymentRefundResult> GetRefundStateAsync(RefundInstruction instruction, string gatewayReference, CancellationToken ct);
}

/// <summary>
/// An order to be paid: its number, amount in minor units and ISO 4217 numeric currency, what the
/// checkout shows, where the customer goes back to, and the plugin's own callback address.
/// </summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string? Currency,
    string Description,
    string FirstName,
    string Email,
    string? Phone,
    string ReturnUrl,
    string CallbackUrl);

/// <summary>Where the host sends the customer's browser, and the form fields it posts there.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl, IReadOnlyDictionary<string, string> FormFields);

/// <summary>A payment as the gateway reports it.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string RawStatus,
    long? AmountMinor,
    string? Currency,
    StoredCredential? Credential);

/// <summary>A refund the host asks for.</summary>
public sealed record RefundInstruction(
    string RefundId,
    string GatewayOrderId,
    string? TransactionId,
    long AmountMinor,
    long AlreadyRefundedMinor,
    string? Currency);

/// <summary>A refund's state and the reference it goes by.</summary>
public sealed record PaymentRefundResult(PaymentRefundState State, string Reference)
{
    public static PaymentRefundResult Pending(string reference) => new(PaymentRefundState.Pending, reference);

    public static PaymentRefundResult Completed(string reference) => new(PaymentRefundState.Succeeded, reference);

    public static PaymentRefundResult Failed(string reference) => new(PaymentRefundState.Failed, reference);
}

/// <summary>Converts between minor units and decimal text by the currency's ISO 4217 minor unit.</summary>
public static class PluginMoney
{
    public static string ToDecimalText(long amountMinor, string currencyNumeric)
    {
        var digits = MinorDigits(currencyNumeric);
        return (amountMinor / Scale(digits)).ToString("F" + digits, CultureInfo.InvariantCulture);
    }

    /// <exception cref="FormatException">The text is no amount, or has more decimals than the currency.</exception>
    /// <exception cref="OverflowException">The amount does not fit.</exception>
    public static long ToMinorUnits(string text, string currencyNumeric)
    {
        var minor = decimal.Parse(
            text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture) * Scale(MinorDigits(currencyNumeric));

        return minor == decimal.Truncate(minor)
            ? decimal.ToInt64(minor)
            : throw new FormatException("The amount has more decimals than the currency allows.");
    }

    private static decimal Scale(int digits) => digits switch { 0 => 1m, 3 => 1000m, _ => 100m };

    private static int MinorDigits(string currencyNumeric) => currencyNumeric switch
    {
        "152" or "392" or "410" or "704" => 0,
        "048" or "368" or "400" or "414" or "434" or "512" or "788" => 3,
        _ => 2,
    };
}
