namespace Renrelia.Plugins.PayU;

using System.Diagnostics.CodeAnalysis;

/// <summary>The shapes of text PayU accepts.</summary>
internal static class PayUText
{
    /// <summary>PayU keeps a transaction id to at most this many characters.</summary>
    private const int MaxTransactionIdLength = 25;

    /// <summary>True for a PayU transaction id: ASCII letters, digits, '-', '_' and '.', at most 25 of them.</summary>
    public static bool IsTransactionId([NotNullWhen(true)] string? text) =>
        !string.IsNullOrEmpty(text)
        && text.Length <= MaxTransactionIdLength
        && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');
}
