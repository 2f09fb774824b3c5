namespace Renrelia.Plugins.PayU.Gateway;

/// <summary>
/// The status endpoint's own record for one PayU order - the native status that
/// PayU itself emits for a status API call, rather than a hash-carrying redirect.
/// </summary>
/// <param name="TransactionId">The order the caller asked about; the endpoint keys its answer under it.</param>
/// <param name="PayUId">The gateway's identifier for the payment, when PayU ever created one.</param>
/// <param name="Status">PayU's own state word; the mapper compares it without regard to case.</param>
/// <param name="UnmappedStatus">The qualifier PayU reports alongside the state, when it reports one.</param>
/// <param name="Amount">The amount exactly as the gateway printed it; the mapper recomputes it before trusting it.</param>
internal sealed record PayUTransaction(
    string TransactionId,
    string? PayUId,
    string Status,
    string? UnmappedStatus,
    string? Amount);
