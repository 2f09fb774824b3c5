using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Plugins.PayU.Configuration;
using Renrelia.Plugins.PayU.Security;
using Microsoft.Extensions.Logging;

namespace Renrelia.Plugins.PayU.Gateway;

/// <summary>
/// The only network path the PayU plugin uses.
///
/// Every command is posted to PayU's post-service endpoint and rides
/// <see cref="PluginHttp"/>: the final host must be that endpoint's own, the body
/// is bounded while reading, and cancellation ends the attempt rather than
/// waiting.
/// </summary>
internal sealed class PayUClient
{
    /// <summary>
    /// The cap is 256 * 1024 = 262,144 bytes. It is handed to the bounded read, so a larger reply
    /// is never read in full.
    /// </summary>
    private const int MaxResponseBytes = 256 * 1024;
    /// <summary>
    /// The same 30 seconds is passed to the send and again to the bounded body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The fixed message for a command the gateway answered with a non-success HTTP status.</summary>
    private const string HttpStatusMessage = "PayU answered the command with an error status.";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PluginHttp _http;

    /// <summary>Takes the plugin's HTTP client factory and its own bounded body reader.</summary>
    /// <param name="httpClientFactory">The host's connection pool; nothing else goes on the network.</param>
    /// <param name="http">The host's HTTP helper that sends the request and reads a bounded body.</param>
    public PayUClient(IHttpClientFactory httpClientFactory, PluginHttp http)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(http);

        _httpClientFactory = httpClientFactory;
        _http = http;
    }

    /// <summary>Reads PayU's own record of a transaction, judged on identity rather than on success alone.</summary>
    /// <param name="settings">The merchant key and salt.</param>
    /// <param name="endpoints">PayU's addresses for the settings' region and environment.</param>
    /// <param name="transactionId">The order to confirm.</param>
    /// <param name="ct">
    /// Carries the HOST's deadline. A withdrawn request ends the attempt and the
    /// webhook's retry picks it up - an operator's cancellation must not read as
    /// the gateway refusing.
    /// </param>
    /// <returns>The gateway's own record for the order, or <see langword="null"/> when it has none. The caller maps it.</returns>
    public async Task<PayUTransaction?> VerifyAsync(PayUSettings settings, PayUEndpoints endpoints, string transactionId, CancellationToken ct)
    {
        // verify_payment takes nothing but the order.
        var body = await SendAsync(settings, endpoints, "verify_payment", transactionId, Array.Empty<KeyValuePair<string, string>>(), ct);

        // The parser keeps only the record filed under the asked order. Turning it into a payment
        // status is left to the caller.
        return PayUResponseParser.ReadVerify(body, transactionId);
    }

    /// <summary>Asks the gateway for a refund, under a token this plugin derived from the host's refund identifier.</summary>
    /// <param name="settings">The merchant key and salt.</param>
    /// <param name="endpoints">PayU's addresses.</param>
    /// <param name="payUId">The gateway's identifier for the original payment.</param>
    /// <param name="token">The derived, stable refund token; see <see cref="PayURefundToken"/>.</param>
    /// <param name="amount">The amount being refunded, exactly as the host named it.</param>
    /// <param name="ct">The host's own cancellation; a withdrawn request ends the attempt rather than waiting.</param>
    /// <returns>Whether the gateway accepted the refund and the identifier it will be followed up under.</returns>
    public async Task<PayURefundReply> RefundAsync(PayUSettings settings, PayUEndpoints endpoints, string payUId, string token, string amount, CancellationToken ct)
    {
        // var2 is the stable token and var3 the amount. Neither is covered by the command hash,
        // which takes only the key, command, var1 and salt.
        var extra = new List<KeyValuePair<string, string>>
        {
            new("var2", token),
            new("var3", amount),
        };

        var body = await SendAsync(settings, endpoints, "cancel_refund_transaction", payUId, extra, ct);

        return PayUResponseParser.ReadRefund(body);
    }

    /// <summary>
    /// Asks the gateway how a refund it already has stands. A refund is
    /// asynchronous, so this is the refund path's way back to a terminal answer,
    /// reachable from the host's own status-refresh path.
    /// </summary>
    /// <param name="settings">The merchant key and salt.</param>
    /// <param name="endpoints">PayU's addresses.</param>
    /// <param name="requestId">The refund's request identifier, its report identifier on its attempt.</param>
    /// <param name="ct">The host's own cancellation.</param>
    /// <returns>The refund's progress.</returns>
    /// <exception cref="PayUGatewayException">The gateway's reply names no status for this refund.</exception>
    public async Task<PaymentRefundState> CheckRefundAsync(PayUSettings settings, PayUEndpoints endpoints, string requestId, CancellationToken ct)
    {
        // The refund's request identifier goes in var1 and no further variables are sent.
        var body = await SendAsync(settings, endpoints, "check_action_status_txnid", requestId, Array.Empty<KeyValuePair<string, string>>(), ct);

        return PayUResponseParser.ReadRefundProgress(body, requestId);
    }

    private async Task<byte[]> SendAsync(
        PayUSettings settings,
        PayUEndpoints endpoints,
        string command,
        string firstArgument,
        IReadOnlyList<KeyValuePair<string, string>> extra,
        CancellationToken ct)
    {
        // The key, command and var1 go first, then the command's extra variables. The hash is
        // appended last.
        var form = new List<KeyValuePair<string, string>>
        {
            new("key", settings.MerchantKey),
            new("command", command),
            new("var1", firstArgument),
        };
        form.AddRange(extra);
        // The salt is used only to compute the hash and is never posted as a form field.
        form.Add(new("hash", PayUHash.ForCommand(settings.MerchantKey, command, firstArgument, settings.Salt)));

        var client = _httpClientFactory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.PostService)
        {
            Content = new FormUrlEncodedContent(form),
        };

        using var response = await _http.SendAsync(client, request, RequestTimeout, ct);
        // The final host is checked before the status and before any body is read. A redirected
        // reply is rejected even when it carries a success status.
        PluginHttp.EnsureFinalHost(response, endpoints.PostService);

        if (!response.IsSuccessStatusCode)
        {
            // The body of a failed call can carry the command credentials back in
            // an echo; it is deliberately not read at all.
            throw new PayUGatewayException(HttpStatusMessage);
        }

        // Only a success status reaches this read. Parsing is left to the caller.
        return await _http.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);
    }
}

/// <summary>
/// A gateway reply the plugin cannot use. Its message is a fixed string - the
/// reply can carry whatever the sign-in did.
/// </summary>
/// <param name="message">A fixed string the caller chose; never derived from the reply it is describing.</param>
public sealed class PayUGatewayException(string message) : Exception(message);
