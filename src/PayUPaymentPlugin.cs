namespace Renrelia.Plugins.PayU;

using Renrelia.Plugins.PayU.Callbacks;
using Renrelia.Plugins.PayU.Checkout;
using Renrelia.Plugins.PayU.Configuration;
using Renrelia.Plugins.PayU.Gateway;
using Renrelia.Plugins.PayU.Sessions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Store;
using System.Net.Http;

/// <summary>
/// PayU India payment plugin: redirects the customer to the Hosted Checkout, then confirms
/// payment from the signed browser return and the signed server-to-server notification,
/// refunds from the administration area, and verifies pending orders by command.
/// </summary>
public sealed class PayUPaymentPlugin :
    PaymentGatewayBase,
    IPaymentRefundStatePlugin,
    IPluginEndpoints
{
    /// <summary>The plugin identifier the host addresses this plugin by.</summary>
    public const string PluginId = "payu";

    private const string NotConfiguredMessage =
        "The PayU plugin is not configured: set the merchant key, the salt, the region and the environment.";

    private readonly PayUClient _client;
    private readonly PayUSessionStore _sessions;
    private readonly PayUCallbackHandler _callbacks;
    private readonly Func<PayURegion, PayUEnvironment, PayUEndpoints> _endpoints;

    public PayUPaymentPlugin(
        IConfiguration configuration,
        ILogger<PayUPaymentPlugin> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store,
        TimeProvider timeProvider)
        : this(configuration, logger, httpClientFactory, store, timeProvider, PayUEndpoints.For)
    {
    }

    /// <summary>Test seam: substitutes the endpoint set without a production code path.</summary>
    internal PayUPaymentPlugin(
        IConfiguration configuration,
        ILogger<PayUPaymentPlugin> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store,
        TimeProvider timeProvider,
        Func<PayURegion, PayUEnvironment, PayUEndpoints> endpoints)
        : base(PluginId, configuration, logger)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        _client = new PayUClient(httpClientFactory, new PluginHttp(timeProvider));
        _sessions = new PayUSessionStore(store);
        _callbacks = new PayUCallbackHandler(_sessions, logger);
        _endpoints = endpoints;
    }

    /// <inheritdoc />
    /// <remarks>PayU India settles only in Indian rupees, whatever the order's ISO 4217 code.</remarks>
    public string CurrencyCode => PayUStatusMapper.RupeeNumeric;

    /// <inheritdoc />
    public bool AcceptsCurrency(string currencyNumeric) =>
        string.Equals(currencyNumeric, CurrencyCode, StringComparison.Ordinal);

    /// <inheritdoc />
    /// <remarks>
    /// Nothing is contacted: the host posts the signed form the customer's browser follows, so a
    /// failure here is a configuration fault worth surfacing immediately.
    /// </remarks>
    public async Task<PaymentSession> CreatePaymentAsync(
        PaymentInstruction instruction,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        var settings = RequireSettings();
        var endpoints = _endpoints(settings.Region, settings.Environment);

        if (!IsHostReturnAddress(instruction.ReturnUrl))
        {
            throw new ArgumentException(
                "The return address must be an absolute https address.",
                nameof(instruction));
        }

        RequireRupee(instruction.Currency);
        var form = PayUCheckoutForm.Build(instruction, settings, endpoints);

        // The return address travels with the customer's browser and can be altered in
        // transit, so the authentic one is kept server-side and used in its place.
        await _sessions.SaveReturnAsync(instruction.OrderNumber, instruction.ReturnUrl, ct)
            .ConfigureAwait(false);

        Logger.LogInformation(
            "PayU checkout session created for transaction {TransactionId}.",
            instruction.OrderNumber);

        return new PaymentSession(instruction.OrderNumber, form.Action, form);
    }

    /// <inheritdoc />
    /// <remarks>
    /// States the gateway cannot contact, or whose answer is not signed with the salt, read as
    /// <see cref="GatewayPaymentState.Pending"/> so the host settles nothing.
    /// </remarks>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        if (!PayUText.IsTransactionId(gatewayOrderId))
        {
            return PayUStatusMapper.Unverified();
        }

        var settings = ReadSettings();
        if (settings is null)
        {
            Logger.LogWarning(
                "PayU status of transaction {TransactionId} not read: the plugin is not configured.",
                gatewayOrderId);
            return PayUStatusMapper.Unverified();
        }

        try
        {
            var result = await _client.VerifyAsync(
                    settings,
                    _endpoints(settings.Region, settings.Environment),
                    gatewayOrderId,
                    ct)
                .ConfigureAwait(false);

            var status = PayUStatusMapper.Map(result, gatewayOrderId);

            Logger.LogInformation(
                "PayU transaction {TransactionId} read as {State} ({RawStatus}).",
                gatewayOrderId,
                status.State,
                status.RawStatus);

            return status;
        }
        catch (Exception exception)
            when (exception is PluginHttpException or PayUGatewayException)
        {
            Logger.LogWarning(
                "PayU status of transaction {TransactionId} could not be confirmed: {Reason}",
                gatewayOrderId,
                exception.Message);
            return PayUStatusMapper.Unverified();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Refunds an amount up to each payment's captured amount, partially or in full, repeatedly.
    /// A request that drew no answer cannot be distinguished from a refund the gateway received,
    /// so sending it again with the same token is safe: PayU recognises the token and the repeat
    /// is settled as having been sent before.
    /// </remarks>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct) =>
        await SendRefundAsync(instruction, ct).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct) =>
        PaymentRefundResult.Pending(await SendRefundAsync(instruction, ct).ConfigureAwait(false));

    /// <inheritdoc />
    /// <remarks>PayU answers the refund with a request id of its own, and that is what gets asked.</remarks>
    public async Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction,
        string gatewayReference,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayReference);

        var settings = RequireSettings();

        // A refund reference is either this plugin's own token or the request id PayU answers
        // with; only the request id can be asked about.
        if (!gatewayReference.All(char.IsAsciiDigit))
        {
            throw new InvalidOperationException(
                "The refund reference is not a PayU refund request id, so its state cannot be read.");
        }

        var state = await _client.CheckRefundAsync(
                settings,
                _endpoints(settings.Region, settings.Environment),
                gatewayReference,
                ct)
            .ConfigureAwait(false);

        return state switch
        {
            PaymentRefundState.Succeeded => PaymentRefundResult.Completed(gatewayReference),
            PaymentRefundState.Failed => PaymentRefundResult.Failed(gatewayReference),
            _ => PaymentRefundResult.Pending(gatewayReference),
        };
    }

    private async Task<string> SendRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        RequireRupee(instruction.Currency);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        if (!PayUText.IsTransactionId(instruction.GatewayOrderId))
        {
            throw new ArgumentException(
                "The gateway order id is not a PayU transaction id.",
                nameof(instruction));
        }

        var settings = RequireSettings();
        var endpoints = _endpoints(settings.Region, settings.Environment);

        var token = PayURefundToken.From(instruction.RefundId);
        var saved = await _sessions.GetRefundAsync(token, ct).ConfigureAwait(false);
        if (saved is not null)
        {
            return saved;
        }

        // The gateway's id for the payment, which is what a refund names; the reference carried is
        // not, and falls back to reading it when the instruction does not give it.
        var payUId = instruction.TransactionId ?? await ReadPayUIdAsync(settings, endpoints, instruction.GatewayOrderId, ct)
            .ConfigureAwait(false);

        var amount = PluginMoney.ToDecimalText(instruction.AmountMinor, CurrencyCode);

        var reply = await _client.RefundAsync(settings, endpoints, payUId, token, amount, ct)
            .ConfigureAwait(false);

        // PayU turns away a token it has seen, so a refund that was sent but never answered is
        // recovered here, and an instruction can never be sent twice at the gateway.
        if (reply.TokenAlreadyUsed)
        {
            Logger.LogInformation(
                "PayU refund {Token} of transaction {TransactionId} was sent before.",
                token,
                instruction.GatewayOrderId);
            return token;
        }

        if (!reply.Accepted)
        {
            Logger.LogWarning(
                "PayU refused refund {Token} of transaction {TransactionId}.",
                token,
                instruction.GatewayOrderId);
            throw new PayUGatewayException("PayU refused the refund.");
        }

        // The refund is confirmed by the notification about it, which is addressed to that request
        // id, so the id plus the token saved together is enough to recognise it when it comes.
        var reference = reply.RequestId ?? token;
        await _sessions.SaveRefundAsync(token, reference, ct).ConfigureAwait(false);

        Logger.LogInformation(
            "PayU refund {Token} of transaction {TransactionId} queued.",
            token,
            instruction.GatewayOrderId);

        return reference;
    }

    /// <inheritdoc />
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        return await _callbacks.HandleAsync(call, ReadSettings(), ct).ConfigureAwait(false);
    }

    private static void RequireRupee(string? currencyNumeric)
    {
        if (currencyNumeric is not null
            && !string.Equals(currencyNumeric, PayUStatusMapper.RupeeNumeric, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "PayU India settles only in Indian rupees (356).",
                nameof(currencyNumeric));
        }
    }

    /// <summary>
    /// True for an absolute https address without user information, which PayU is given to
    /// bring the customer back to.
    /// </summary>
    private static bool IsHostReturnAddress(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.UserInfo.Length == 0;

    private async Task<string> ReadPayUIdAsync(
        PayUSettings settings,
        PayUEndpoints endpoints,
        string transactionId,
        CancellationToken ct)
    {
        var result = await _client.VerifyAsync(settings, endpoints, transactionId, ct)
            .ConfigureAwait(false);

        var status = PayUStatusMapper.Map(result, transactionId);
        if (status.State != GatewayPaymentState.Settled || status.TransactionId is null)
        {
            throw new InvalidOperationException(
                "PayU reports no captured payment for the order, so there is nothing to refund.");
        }

        return status.TransactionId;
    }

    /// <summary>
    /// The persisted settings, or <see langword="null"/> when they are missing or unusable.
    /// </summary>
    private PayUSettings? ReadSettings() => PayUSettings.TryRead(GetConfig);

    private PayUSettings RequireSettings() => ReadSettings() ?? throw new InvalidOperationException(NotConfiguredMessage);
}
