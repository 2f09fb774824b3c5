namespace Renrelia.Plugins.PayU.Gateway;

/// <summary>
/// What a refund request said. <see cref="Accepted"/> is PayU's own
/// <c>status: 1</c>; <see cref="RequestId"/> is the identifier the gateway will
/// report the refund's outcome under.
/// </summary>
/// <param name="Accepted">Whether the gateway accepted the request; a refusal is a reply the credit operation leaves visible, not a thrown error.</param>
/// <param name="RequestId">The gateway's refund request identifier.</param>
/// <param name="TokenAlreadyUsed">
/// True when the request was refused because PayU's token has already been used.
/// A retried operation must be able to tell that reply apart from an ordinary
/// refusal and carry the original acceptance forward itself.
/// </param>
internal sealed record PayURefundReply(bool Accepted, string? RequestId, bool TokenAlreadyUsed);
