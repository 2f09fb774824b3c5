using System;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Renrelia.Plugins.PayU.Gateway;

/// <summary>
/// Turns PayU's own record of an order into the host's payment status.
///
/// Only an explicit <c>failure</c> becomes the host's failure. A <c>success</c>
/// is settled only when it is captured, carries PayU's identifier and an amount
/// that converts into minor units; any other outcome stays pending, so a payment
/// PayU may have authorised is never recorded as a decline.
/// </summary>
internal static class PayUStatusMapper
{
    /// <summary>The ISO 4217 numeric code of the rupee, the currency settled amounts are read in.</summary>
    public const string RupeeNumeric = "356";

    /// <summary>
    /// The raw status for an outcome that could not be verified. Distinct from
    /// PayU's own "failure" on purpose, so that it is never read as an explicit
    /// decline.
    /// </summary>
    public const string UnverifiedRawStatus = "unverified";

    private const string SuccessStatus = "success";
    private const string FailureStatus = "failure";
    private const string CapturedStatus = "captured";

    /// <summary>
    /// No PayU identifier or amount is reported, and the state is pending, never failed.
    /// </summary>
    public static GatewayPaymentStatus Unverified() =>
        new(GatewayPaymentState.Pending, null, UnverifiedRawStatus, null, null, null);

    /// <summary>
    /// Maps the gateway's record of an order onto what the checkout acts on.
    /// </summary>
    /// <param name="transaction">The gateway record bound to the checkout, or <see langword="null"/> when the gateway had none for it.</param>
    /// <param name="expectedTransactionId">The order the status request asked about; a record for any other order is the gateway's word for a different checkout.</param>
    /// <returns>
    /// <c>Settled</c> only when PayU's own record is a captured success whose amount
    /// could be recomputed from the minor unit; <c>Failed</c> for an explicit
    /// failure; everything else is pending.
    /// </returns>
    public static GatewayPaymentStatus Map(PayUTransaction? transaction, string expectedTransactionId)
    {
        // The order is compared ordinally. A record for any other order is treated as unverified.
        if (transaction is null || !string.Equals(transaction.TransactionId, expectedTransactionId, StringComparison.Ordinal))
        {
            return Unverified();
        }

        // For example "success" with "captured" becomes "success/captured". A status with no
        // qualifier stays as it is.
        var statuses = transaction.UnmappedStatus is null
            ? transaction.Status
            : $"{transaction.Status}/{transaction.UnmappedStatus}";

        // An explicit failure is failed whatever the qualifier says.
        if (string.Equals(transaction.Status, FailureStatus, StringComparison.OrdinalIgnoreCase))
        {
            return new GatewayPaymentStatus(GatewayPaymentState.Failed, transaction.PayUId, statuses, null, null, null);
        }

        // Anything short of a captured success is left pending rather than
        // declined, with the raw statuses kept for the administrator.
        if (!string.Equals(transaction.Status, SuccessStatus, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(transaction.UnmappedStatus, CapturedStatus, StringComparison.OrdinalIgnoreCase))
        {
            // A missing qualifier also lands here, because null never equals "captured". No PayU
            // identifier is passed on while pending.
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, statuses, null, null, null);
        }

        // A captured success without an identifier or a positive, readable amount is treated as
        // unverified. It is never settled.
        if (transaction.PayUId is null || !TryReadAmount(transaction.Amount, out var amountMinor))
        {
            return Unverified();
        }

        return new GatewayPaymentStatus(
            GatewayPaymentState.Settled,
            transaction.PayUId,
            statuses,
            amountMinor,
            RupeeNumeric,
            null);
    }

    private static bool TryReadAmount(string? text, out long amountMinor)
    {
        amountMinor = 0;

        if (text is null)
        {
            return false;
        }

        try
        {
            // Only format and overflow errors are caught. Any other exception propagates.
            amountMinor = PluginMoney.ToMinorUnits(text, RupeeNumeric);
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            return false;
        }

        // A zero or negative amount is not accepted as settled.
        return amountMinor > 0;
    }
}
