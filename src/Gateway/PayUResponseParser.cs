using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Plugins.PayU.Gateway;

/// <summary>
/// Reads the gateway's JSON replies without believing their shape. Every command
/// is documented to answer with a top-level <c>status</c> of <c>1</c> on success;
/// anything else is a reply the caller treats as unconfirmed rather than as proof.
/// </summary>
internal static class PayUResponseParser
{
    /// <summary>
    /// ReadCallStatus answers -1 for a missing or unreadable status, so such a reply never counts
    /// as a success.
    /// </summary>
    private const int CallSucceeded = 1;

    /// <summary>PayU's own wording for the refusal drawn by a spent refund token.</summary>
    private const string TokenAlreadyUsedMessage = "token already used";

    /// <summary>A fixed message; the body is never copied into it.</summary>
    private const string MalformedMessage = "PayU answered a body that is not the documented JSON.";

    /// <summary>Parses a <c>verify_payment</c> body down to the one order that was asked about.</summary>
    /// <param name="body">The bounded reply body.</param>
    /// <param name="transactionId">The order the caller asked about; any other record is not this checkout's.</param>
    /// <returns>
    /// The order's record, or <see langword="null"/> when the call did not succeed
    /// or carried no usable detail for the asked order.
    /// </returns>
    public static PayUTransaction? ReadVerify(ReadOnlySpan<byte> body, string transactionId)
    {
        using var document = Parse(body);
        var root = document.RootElement;

        // A refused or non-object reply becomes null rather than an exception. The caller then
        // maps null to an unverified, pending status.
        if (root.ValueKind != JsonValueKind.Object || ReadCallStatus(root) != CallSucceeded)
        {
            return null;
        }

        // The record must sit under the asked order's own key. Records for other orders in the
        // same reply are ignored.
        if (!root.TryGetProperty("transaction_details", out var details)
            || details.ValueKind != JsonValueKind.Object
            || !details.TryGetProperty(transactionId, out var transaction)
            || transaction.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var status = ReadText(transaction, "status");
        // An absent txnid falls back to the asked order. A present but different one is kept, so
        // the mapper rejects the record.
        var echoedId = ReadText(transaction, "txnid") ?? transactionId;

        // A record without a status yields null, the same as no record at all.
        return status is null
            ? null
            : new PayUTransaction(
                echoedId,
                PayUId: ReadText(transaction, "mihpayid"),
                Status: status,
                UnmappedStatus: ReadText(transaction, "unmappedstatus"),
                Amount: ReadText(transaction, "amt"));
    }

    /// <summary>
    /// Parses a <c>cancel_refund_transaction</c> body down to whether the gateway
    /// accepted the request, its own refund request identifier and whether the
    /// refusal was PayU's own already-used-token one rather than any other kind.
    /// </summary>
    /// <param name="body">The bounded reply body.</param>
    /// <returns>Acceptance, the identifier the gateway will report the refund under and whether the token has already been spent.</returns>
    /// <exception cref="PayUGatewayException">The body is not a JSON object at all.</exception>
    public static PayURefundReply ReadRefund(ReadOnlySpan<byte> body)
    {
        using var document = Parse(body);
        var root = document.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new PayUGatewayException(MalformedMessage);
        }

        // Acceptance rests only on status 1. A refusal is returned as a reply, not thrown.
        var accepted = ReadCallStatus(root) == CallSucceeded;
        var message = ReadText(root, "msg") ?? string.Empty;

        // A spent token is recognised only on a refusal, by a case-insensitive match anywhere in
        // msg. An accepted reply never sets it.
        var tokenAlreadyUsed = !accepted
            && message.Contains(TokenAlreadyUsedMessage, StringComparison.OrdinalIgnoreCase);

        // request_id can be null even when the refund was accepted.
        return new PayURefundReply(accepted, ReadText(root, "request_id"), tokenAlreadyUsed);
    }

    /// <summary>
    /// Parses PayU's own refund-status answer into the host's own vocabulary.
    /// </summary>
    /// <param name="body">The bounded reply body.</param>
    /// <param name="requestId">The refund's own request identifier, its report identifier.</param>
    /// <returns><c>Succeeded</c>, <c>Failed</c> or <c>Pending</c>; never <c>Unknown</c>.</returns>
    /// <exception cref="PayUGatewayException">The body is not a successful, well-formed refund report.</exception>
    public static PaymentRefundState ReadRefundProgress(ReadOnlySpan<byte> body, string requestId)
    {
        using var document = Parse(body);
        var root = document.RootElement;

        if (root.ValueKind != JsonValueKind.Object || ReadCallStatus(root) != CallSucceeded)
        {
            throw new PayUGatewayException(MalformedMessage);
        }

        // An unfinished refund still answers the call as a success and keeps its
        // own status nested under its own request identifier; a finished, successful
        // refund may name the identifier at the top level instead, which is the same
        // sentence said once.
        string? status;

        // The mere presence of transaction_details picks the nested path. If that value is not an
        // object, the status stays null and the call throws.
        if (root.TryGetProperty("transaction_details", out var details))
        {
            status = ReadNestedRefundStatus(details, requestId);
        }
        else
        {
            // The top-level form counts only when request_id matches exactly, compared ordinally.
            status = string.Equals(ReadText(root, "request_id"), requestId, StringComparison.Ordinal)
                ? ReadText(root, "refund_status")
                : null;
        }

        // An absent status throws rather than reading as pending. Pending is kept for a status the
        // gateway actually named.
        if (status is null)
        {
            throw new PayUGatewayException(MalformedMessage);
        }

        // "success" is a finished refund, "failure" or "failed" a refused one; any
        // other wording is a refund still in progress and reads as pending.
        if (string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
        {
            return PaymentRefundState.Succeeded;
        }

        return string.Equals(status, "failure", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)
                ? PaymentRefundState.Failed
                : PaymentRefundState.Pending;
    }

    private static string? ReadNestedRefundStatus(JsonElement details, string requestId)
    {
        if (details.ValueKind != JsonValueKind.Object
            || !details.TryGetProperty(requestId, out var entry)
            || entry.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The entry is sometimes wrapped under its own request identifier again;
        // reading past either shape keeps the identifier check below honest rather
        // than silently matching nothing.
        if (entry.TryGetProperty(requestId, out var nested) && nested.ValueKind == JsonValueKind.Object)
        {
            // Only one extra level of wrapping is unwrapped.
            entry = nested;
        }

        // A missing request_id or action does not disqualify the entry. Only a value that differs
        // does.
        var echoedId = ReadText(entry, "request_id");
        var action = ReadText(entry, "action");

        // A report for ANOTHER refund, or for a payment rather than a refund, says
        // nothing about this one; answering it as this one would be a fabricated
        // outcome rather than an unknown one.
        if ((echoedId is not null && !string.Equals(echoedId, requestId, StringComparison.Ordinal))
            || (action is not null && !string.Equals(action, "refund", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return ReadText(entry, "status");
    }

    private static JsonDocument Parse(ReadOnlySpan<byte> body)
    {
        try
        {
            // Only a JsonException is translated. The fixed message keeps the body's text out of
            // the exception.
            var reader = new Utf8JsonReader(body);

            return JsonDocument.ParseValue(ref reader);
        }
        catch (JsonException)
        {
            throw new PayUGatewayException(MalformedMessage);
        }
    }

    /// <summary>
    /// A numeric 1 and the string "1" both count. NumberStyles.None makes " 1" or "+1" read as -1.
    /// </summary>
    private static int ReadCallStatus(JsonElement root) =>
        !root.TryGetProperty("status", out var status)
            ? -1
            : status.ValueKind switch
            {
                JsonValueKind.Number when status.TryGetInt32(out var value) => value,
                JsonValueKind.String when int.TryParse(
                    status.GetString(),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var value) => value,
                _ => -1,
            };

    /// <summary>Reads a reply field whichever JSON type the gateway happened to use, trimmed and empty-as-absent.</summary>
    /// <param name="element">The JSON object to read from.</param>
    /// <param name="name">The field name to look up.</param>
    /// <returns>The field as text, or <see langword="null"/> when it is missing, the wrong type or blank.</returns>
    private static string? ReadText(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var field))
        {
            return null;
        }

        // A number is kept as its raw text, so an amount keeps the gateway's own digits. Booleans,
        // objects and arrays read as absent.
        string? text = field.ValueKind switch
        {
            JsonValueKind.String => field.GetString(),
            JsonValueKind.Number => field.GetRawText(),
            _ => null,
        };

        // A whitespace-only value counts as absent. Otherwise the value is returned trimmed.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
