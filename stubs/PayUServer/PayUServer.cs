// Stand-in for PayU India's server, which cannot be had here: a plain checkout and post service that
// work from their own records with the merchant's key and salt, computing PayU's documented hashes
// with their own code. It is reached through the IHttpClientFactory it implements, so nothing leaves
// the machine.
namespace PayUStandIn;

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

public sealed class PayUServer(string merchantKey, string salt) : HttpMessageHandler, IHttpClientFactory
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Payment> _payments = new();
    private readonly Dictionary<string, Refund> _refunds = new();
    private readonly HashSet<string> _tokens = new();
    private long _lastId = 403993715;

    /// <summary>How many post-service commands were answered.</summary>
    public int CommandsAnswered { get; private set; }

    /// <summary>
    /// The name is ignored and every client sends to this one handler. The default
    /// IHttpClientFactory instead builds each client from the configuration registered under that
    /// name.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    /// <summary>
    /// Takes the Hosted Checkout fields a browser posts, checks the key and the request hash,
    /// records the payment as paid or failed, and answers the signed fields posted back to surl/furl.
    /// </summary>
    public IReadOnlyDictionary<string, string> Checkout(IReadOnlyDictionary<string, string> form, bool paid)
    {
        string Field(string name) => form.GetValueOrDefault(name) ?? string.Empty;
        var userFields = Enumerable.Range(1, 5).Select(index => Field($"udf{index}")).ToArray();

        var expected = Sha512(
            [merchantKey, Field("txnid"), Field("amount"), Field("productinfo"), Field("firstname"), Field("email"),
             .. userFields, "", "", "", "", "", salt]);
        if (Field("key") != merchantKey || Field("hash") != expected)
        {
            throw new InvalidOperationException("Checkout refused: the key or the hash is wrong.");
        }

        var status = paid ? "success" : "failure";
        var payment = new Payment(NextId(), Field("txnid"), Field("amount"), status, paid ? "captured" : "failed");
        lock (_gate)
        {
            _payments[payment.TransactionId] = payment;
        }

        var reply = new Dictionary<string, string>
        {
            ["mihpayid"] = payment.MihPayId,
            ["status"] = status,
            ["unmappedstatus"] = payment.UnmappedStatus,
        };
        foreach (var name in new[] { "key", "txnid", "amount", "productinfo", "firstname", "email", "udf1", "udf2", "udf3", "udf4", "udf5" })
        {
            reply[name] = Field(name);
        }

        reply["hash"] = Sha512(
            [salt, status, "", "", "", "", "", .. userFields.Reverse(), Field("email"), Field("firstname"),
             Field("productinfo"), Field("amount"), Field("txnid"), merchantKey]);
        return reply;
    }

    /// <summary>The post service: checks the key and the command hash and answers from the records.</summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Only the path is checked, so a post to any host or scheme is answered as the post
        // service.
        if (request.RequestUri?.AbsolutePath != "/merchant/postservice.php" || request.Content is null)
        {
            return new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
        }

        var form = HttpUtility.ParseQueryString(await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        string Field(string name) => form[name] ?? string.Empty;

        object answer;
        lock (_gate)
        {
            CommandsAnswered++;
            answer = Field("key") != merchantKey
                || Field("hash") != Sha512([merchantKey, Field("command"), Field("var1"), salt])
                    ? new { status = 0, msg = "Invalid Hash." }
                    : Field("command") switch
                    {
                        "verify_payment" => Verify(Field("var1")),
                        "cancel_refund_transaction" => StartRefund(Field("var1"), Field("var2"), Field("var3")),
                        "check_action_status_txnid" => RefundStatus(Field("var1")),
                        _ => new { status = 0, msg = "Invalid command." },
                    };
        }

        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = new StringContent(JsonSerializer.Serialize(answer), Encoding.UTF8, "application/json"),
        };
    }

    private object Verify(string transactionId)
    {
        if (!_payments.TryGetValue(transactionId, out var payment))
        {
            return new
            {
                status = 0,
                msg = "0 out of 1 Transactions Fetched Successfully",
                transaction_details = Keyed(transactionId, new { mihpayid = "Not Found", status = "Not Found" }),
            };
        }

        return new
        {
            status = 1,
            msg = "1 out of 1 Transactions Fetched Successfully",
            transaction_details = Keyed(transactionId, new
            {
                mihpayid = payment.MihPayId,
                txnid = payment.TransactionId,
                amt = payment.Amount,
                status = payment.Status,
                unmappedstatus = payment.UnmappedStatus,
            }),
        };
    }

    private object StartRefund(string mihPayId, string token, string amountText)
    {
        var payment = _payments.Values.FirstOrDefault(candidate => candidate.MihPayId == mihPayId && candidate.Status == "success");
        if (payment is null)
        {
            return new { status = 0, msg = "Invalid payuid." };
        }

        if (_tokens.Contains(token))
        {
            return new { status = 0, msg = "Token already used." };
        }

        if (!decimal.TryParse(amountText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            || amount <= 0
            || amount > decimal.Parse(payment.Amount, CultureInfo.InvariantCulture) - payment.Refunded)
        {
            return new { status = 0, msg = "Refund amount is more than the amount left to refund." };
        }

        _tokens.Add(token);
        payment.Refunded += amount;
        var refund = new Refund(NextId(), payment.MihPayId, amountText);
        _refunds[refund.RequestId] = refund;

        return new { status = 1, msg = "Refund Request Queued", request_id = refund.RequestId, mihpayid = payment.MihPayId };
    }

    private object RefundStatus(string requestId) =>
        _refunds.TryGetValue(requestId, out var refund)
            ? new
            {
                status = 1,
                msg = "1 out of 1 Transactions Fetched Successfully",
                transaction_details = Keyed(requestId, Keyed(requestId, new
                {
                    mihpayid = refund.MihPayId,
                    request_id = requestId,
                    amt = refund.Amount,
                    action = "refund",
                    status = "success",
                })),
            }
            : new { status = 0, msg = "0 out of 1 Transactions Fetched Successfully" };

    private string NextId() => Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture);

    private static Dictionary<string, object> Keyed(string key, object value) => new() { [key] = value };

    private static string Sha512(IEnumerable<string> fields) =>
        Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(string.Join('|', fields))));

    private sealed record Payment(string MihPayId, string TransactionId, string Amount, string Status, string UnmappedStatus)
    {
        public decimal Refunded { get; set; }
    }

    private sealed record Refund(string RequestId, string MihPayId, string Amount);
}
