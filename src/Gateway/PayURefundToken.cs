using System;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Plugins.PayU.Gateway;

/// <summary>
/// PayU's <c>var2</c> for a refund is a client-supplied token. This derives one
/// stable token from the host's refund identifier, so every retry attempts the
/// refund under the same token.
///
/// The token is <c>hp</c> followed by the first 21 lowercase hexadecimal digits
/// of the identifier's SHA-256, which keeps it at <see cref="MaxLength"/>
/// characters and purely alphanumeric.
/// </summary>
internal static class PayURefundToken
{
    /// <summary>
    /// Derives this checkout's refund token from the host's own refund identifier.
    /// </summary>
    /// <param name="refundId">The host's own refund identifier, the only input the token is derived from.</param>
    /// <returns>A purely alphanumeric token of exactly <see cref="MaxLength"/> characters.</returns>
    public static string From(string refundId)
    {
        // A null or blank identifier is rejected rather than hashed. Otherwise every such refund
        // would share one token.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);

        // SHA-256 over the UTF-8 bytes gives 64 lowercase hex characters. The same identifier
        // always yields the same digest, so a retry reuses the token.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(refundId))).ToLowerInvariant();

        // 23 - 2 = 21 hex characters are kept. The result is "hp" followed by 21 hex digits, 23
        // characters in all.
        return Prefix + digest[..(MaxLength - Prefix.Length)];
    }

    /// <summary>The length of every token this class derives.</summary>
    public const int MaxLength = 23;

    private const string Prefix = "hp";
}
