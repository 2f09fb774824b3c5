namespace Renrelia.Plugins.PayU.Callbacks;

using Hostpanel.Sdk.Plugins.Endpoints;
using Microsoft.Extensions.Logging;
using Renrelia.Plugins.PayU.Configuration;
using Renrelia.Plugins.PayU.Security;
using Renrelia.Plugins.PayU.Sessions;

/// <summary>
/// The two routes PayU reaches the plugin on: the customer's browser posted back to surl/furl,
/// and the server-to-server notification. Both carry the same signed fields; only a reply whose
/// reverse hash matches names its order, which the host then confirms by status.
/// </summary>
internal sealed class PayUCallbackHandler
{
    /// <summary>The route surl and furl lead to.</summary>
    public const string ReturnRoute = "return";

    /// <summary>The route PayU's server-to-server notification is posted to.</summary>
    public const string NotificationRoute = "notify";

    private static readonly PluginReply Refused = new(400);

    private readonly PayUSessionStore _sessions;
    private readonly ILogger _logger;

    public PayUCallbackHandler(PayUSessionStore sessions, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(logger);

        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>
    /// Verifies the posted reply; the browser is sent to the return address saved for the
    /// transaction, never to one that travelled with it.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, PayUSettings? settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        var isReturn = call.Route == ReturnRoute;
        if (!isReturn && call.Route != NotificationRoute)
        {
            return new PluginReply(404);
        }

        if (settings is null)
        {
            _logger.LogWarning("PayU reply on route {Route} refused: the plugin is not configured.", call.Route);
            return Refused;
        }

        var transactionId = call.Form.GetValueOrDefault("txnid");
        if (!PayUText.IsTransactionId(transactionId) || !IsSigned(call.Form, settings))
        {
            _logger.LogWarning("PayU reply on route {Route} refused: its hash does not match.", call.Route);
            return Refused;
        }

        if (!isReturn)
        {
            _logger.LogInformation("PayU notification for transaction {TransactionId} verified.", transactionId);
            return new PluginReply(200, OrderId: transactionId);
        }

        var returnUrl = await _sessions.GetReturnAsync(transactionId, ct).ConfigureAwait(false);
        if (returnUrl is null)
        {
            _logger.LogWarning("PayU return for unknown transaction {TransactionId} refused.", transactionId);
            return Refused;
        }

        _logger.LogInformation("PayU return for transaction {TransactionId} verified.", transactionId);
        return new PluginReply(302, returnUrl, transactionId);
    }

    /// <summary>Recomputes PayU's reverse hash under this merchant's key and salt.</summary>
    private static bool IsSigned(IReadOnlyDictionary<string, string> form, PayUSettings settings)
    {
        string Field(string name) => form.GetValueOrDefault(name) ?? string.Empty;

        var input = new PayUResponseHashInput(
            settings.MerchantKey,
            Field("txnid"),
            Field("amount"),
            Field("productinfo"),
            Field("firstname"),
            Field("email"),
            Field("status"),
            Enumerable.Range(1, PayUHash.UserFieldCount).Select(index => Field($"udf{index}")).ToArray(),
            form.GetValueOrDefault("additionalCharges"));

        return PayUHash.Matches(PayUHash.ForPaymentResponse(input, settings.Salt), form.GetValueOrDefault("hash"));
    }
}
