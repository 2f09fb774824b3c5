namespace Renrelia.Plugins.PayU.Security;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// PayU's request and response signatures: SHA512 of the ordered fields joined by pipes,
/// lower-case hexadecimal. The layout of the response fields is PayU's.
/// </summary>
internal static class PayUHash
{
    private const char Separator = '|';
    public const int UserFieldCount = 5;
    private const int ReservedFieldCount = 5;

    /// <summary>Signed with a Checkout request, before it is handed to the customer.</summary>
    public static string ForPaymentRequest(
        string key,
        string transactionId,
        string amount,
        string productInfo,
        string firstName,
        string email,
        string salt)
    {
        // Ten fields between the e-mail and the salt take part as empty text.
        var fields = new List<string> { key, transactionId, amount, productInfo, firstName, email };
        fields.AddRange(Enumerable.Repeat(string.Empty, 10));
        fields.Add(salt);

        return Compute(fields);
    }

    /// <summary>Signed with a browser return or a notification.</summary>
    /// <remarks>
    /// The user fields enter the sequence reversed: PayU signs them in the opposite order to
    /// the one they are posted in, and a genuine reply fails to verify if that is ignored. Only
    /// udf1 to udf5 are signed; reserved blanks stand in the place of the five after them.
    /// </remarks>
    public static string ForPaymentResponse(PayUResponseHashInput response, string salt)
    {
        ArgumentNullException.ThrowIfNull(response);

        var fields = new List<string>();

        // Additional charges prefix the signed sequence when present, even when empty.
        if (response.AdditionalCharges is not null)
        {
            fields.Add(response.AdditionalCharges);
        }

        fields.Add(salt);
        fields.Add(response.Status);
        fields.AddRange(Enumerable.Repeat(string.Empty, ReservedFieldCount));
        fields.AddRange(Enumerable.Reverse(response.UserFields.Take(UserFieldCount)));
        fields.Add(response.Email);
        fields.Add(response.FirstName);
        fields.Add(response.ProductInfo);
        fields.Add(response.Amount);
        fields.Add(response.TransactionId);
        fields.Add(response.Key);

        return Compute(fields);
    }

    /// <summary>Signed with a back-office command and a single argument.</summary>
    public static string ForCommand(string key, string command, string firstArgument, string salt) =>
        Compute([key, command, firstArgument, salt]);

    /// <summary>
    /// True when the received signature is the expected one, compared without leaking the
    /// comparison's position through timing.
    /// </summary>
    public static bool Matches(string expectedHex, string? receivedHex)
    {
        ArgumentNullException.ThrowIfNull(expectedHex);

        if (receivedHex is null || receivedHex.Length != expectedHex.Length)
        {
            return false;
        }

        byte[] received;
        try
        {
            received = Convert.FromHexString(receivedHex);
        }
        catch (FormatException)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedHex), received);
    }

    /// <summary>Joins the fields in the order given.</summary>
    private static string Compute(IEnumerable<string> values)
    {
        var digest = SHA512.HashData(Encoding.UTF8.GetBytes(string.Join(Separator, values)));

        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
