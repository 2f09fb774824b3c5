namespace Renrelia.Plugins.PayU.Sessions;

using Hostpanel.Sdk.Plugins.Store;

/// <summary>
/// What the plugin remembers between a payment being handed to the customer and its return:
/// the return address of each transaction, and the reference of each refund by its token, so a
/// repeated refund returns that outcome instead of a refusal.
/// </summary>
internal sealed class PayUSessionStore
{
    private const string ReturnPrefix = "return:";
    private const string RefundPrefix = "refund:";

    // An abandoned checkout keeps only its return address, so it can age away; a refund is held
    // until the longest lifetime the store allows, since queued refunds outlive any checkout.
    private static readonly TimeSpan ReturnTimeToLive = TimeSpan.FromDays(7);
    private static readonly TimeSpan RefundTimeToLive = PluginStoreLimits.MaxTimeToLive;

    private readonly IPluginStore _store;

    public PayUSessionStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    public Task SaveReturnAsync(string transactionId, string returnUrl, CancellationToken ct) =>
        SetAsync(ReturnPrefix + transactionId, returnUrl, ReturnTimeToLive, ct);

    public Task<string?> GetReturnAsync(string transactionId, CancellationToken ct) =>
        _store.GetAsync(ReturnPrefix + transactionId, ct);

    public Task SaveRefundAsync(string token, string reference, CancellationToken ct) =>
        SetAsync(RefundPrefix + token, reference, RefundTimeToLive, ct);

    public Task<string?> GetRefundAsync(string token, CancellationToken ct) =>
        _store.GetAsync(RefundPrefix + token, ct);

    private Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct) =>
        _store is IPluginStoreAdvanced advanced
            ? advanced.SetAsync(key, value, timeToLive, ct)
            : _store.SetAsync(key, value, ct);
}
