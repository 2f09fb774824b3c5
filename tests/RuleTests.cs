namespace Renrelia.Plugins.PayU.Tests;

using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Plugins.PayU.Configuration;
using Renrelia.Plugins.PayU.Gateway;
using Renrelia.Plugins.PayU.Security;

/// <summary>The rules the jobs rest on: hashes, reply parsing, status mapping, refund tokens, the client.</summary>
public class RuleTests
{
    [Theory]
    [InlineData(null, "", 5)]
    [InlineData("25.00", "25.00|", 5)]
    [InlineData("", "|", 5)]
    [InlineData(null, "", 10)]
    public void ResponseHash_FollowsPayUsReverseLayout(string? additionalCharges, string prefix, int userFieldCount)
    {
        string[] userFields = ["u1", "u2", "u3", "u4", "u5", "", "", "", "", ""];
        var input = new PayUResponseHashInput(
            "key", "ORD-1", "499.00", "plan", "Asha", "a@example.in", "success", userFields[..userFieldCount], additionalCharges);

        Assert.Equal(
            TestHost.Sha512(prefix + "salt|success||||||u5|u4|u3|u2|u1|a@example.in|Asha|plan|499.00|ORD-1|key"),
            PayUHash.ForPaymentResponse(input, "salt"));
    }

    [Fact]
    public void HashMatch_RefusesAWrongOrMalformedHash()
    {
        var expected = TestHost.Sha512("signed");

        // Letter case is ignored. A non-hex string of the right length and a hash cut short both
        // fail.
        Assert.True(PayUHash.Matches(expected, expected.ToUpperInvariant()));
        Assert.False(PayUHash.Matches(expected, TestHost.Sha512("other")));
        Assert.False(PayUHash.Matches(expected, new string('z', expected.Length)));
        Assert.False(PayUHash.Matches(expected, expected[..^2]));
    }

    [Fact]
    public void VerifyReply_KeepsOnlyTheAskedOrdersRecord()
    {
        const string Body = """{"status":1,"transaction_details":{"ORD-2":{"status":"success","unmappedstatus":"captured","mihpayid":"9","amt":"5.00"}}}""";
        const string Echoed = """{"status":1,"transaction_details":{"ORD-1":{"txnid":"ORD-2","status":"success","unmappedstatus":"captured","mihpayid":"9","amt":"5.00"}}}""";

        // The only record is keyed ORD-2, so asking for ORD-1 gives null.
        Assert.Null(PayUResponseParser.ReadVerify(Encoding.UTF8.GetBytes(Body), "ORD-1"));
        // Here the record sits under ORD-1 but its txnid is ORD-2. The mapper, told to expect
        // ORD-1, leaves the order Pending.
        Assert.Equal(
            GatewayPaymentState.Pending,
            PayUStatusMapper.Map(PayUResponseParser.ReadVerify(Encoding.UTF8.GetBytes(Echoed), "ORD-1"), "ORD-1").State);
    }

    [Fact]
    public void RefundReply_TellsASpentTokenFromAPlainRefusal()
    {
        // Only the "Token already used." refusal sets the third flag. A status of "1" given as a
        // string and a numeric request_id still read as success with "77".
        Assert.Equal(new PayURefundReply(false, null, true), PayUResponseParser.ReadRefund("""{"status":0,"msg":"Token already used."}"""u8));
        Assert.Equal(new PayURefundReply(false, null, false), PayUResponseParser.ReadRefund("""{"status":0,"msg":"Invalid amount"}"""u8));
        Assert.Equal(new PayURefundReply(true, "77", false), PayUResponseParser.ReadRefund("""{"status":"1","request_id":77}"""u8));
    }

    [Theory]
    [InlineData("""{"status":1,"transaction_details":{"77":{"77":{"request_id":"77","action":"refund","status":"failure"}}}}""", PaymentRefundState.Failed)]
    [InlineData("""{"status":1,"transaction_details":{"77":{"request_id":"77","status":"queued"}}}""", PaymentRefundState.Pending)]
    [InlineData("""{"status":1,"request_id":"77","refund_status":"success"}""", PaymentRefundState.Succeeded)]
    public void RefundProgress_ReadsNestedAndTopLevelReports(string body, PaymentRefundState expected) =>
        Assert.Equal(expected, PayUResponseParser.ReadRefundProgress(Encoding.UTF8.GetBytes(body), "77"));

    [Theory]
    [InlineData("""{"status":1,"transaction_details":{"77":{"request_id":"78","status":"success"}}}""")]
    [InlineData("""{"status":1,"transaction_details":{"77":{"action":"capture","status":"success"}}}""")]
    [InlineData("""{"status":0}""")]
    [InlineData("not json")]
    public void RefundProgress_RefusesAnotherRefundsOrAMalformedReport(string body) =>
        Assert.Throws<PayUGatewayException>(() => PayUResponseParser.ReadRefundProgress(Encoding.UTF8.GetBytes(body), "77"));

    [Fact]
    public void StatusMapper_SettlesOnlyACapturedSuccessWithIdAndAmount()
    {
        // The raw status joins status and unmappedstatus with a slash. A missing unmappedstatus
        // stays Pending. A missing mihpayid, an amount with three decimals, or another order's
        // record all read as "unverified". An uppercase FAILURE still maps to Failed.
        Assert.Equal("success/auth", PayUStatusMapper.Map(new("ORD-1", "9", "success", "auth", "5.00"), "ORD-1").RawStatus);
        Assert.Equal(GatewayPaymentState.Pending, PayUStatusMapper.Map(new("ORD-1", "9", "success", null, "5.00"), "ORD-1").State);
        Assert.Equal("unverified", PayUStatusMapper.Map(new("ORD-1", null, "success", "captured", "5.00"), "ORD-1").RawStatus);
        Assert.Equal("unverified", PayUStatusMapper.Map(new("ORD-1", "9", "success", "captured", "5.001"), "ORD-1").RawStatus);
        Assert.Equal("unverified", PayUStatusMapper.Map(new("ORD-2", "9", "failure", null, null), "ORD-1").RawStatus);
        Assert.Equal(GatewayPaymentState.Failed, PayUStatusMapper.Map(new("ORD-1", "9", "FAILURE", "captured", null), "ORD-1").State);
    }

    [Fact]
    public void RefundToken_IsStableAndTwentyThreeCharacters()
    {
        var token = PayURefundToken.From("refund-1");

        Assert.Equal(token, PayURefundToken.From("refund-1"));
        Assert.NotEqual(token, PayURefundToken.From("refund-2"));
        // The token is "hp" plus 21 lowercase hex characters, and the same refund id always gives
        // the same token.
        Assert.Matches("^hp[0-9a-f]{21}$", token);
    }

    [Fact]
    public async Task Client_RefusesAnErrorStatusAndAReplyFromAnotherHost()
    {
        // Region and Environment get values the endpoints accept, and every other setting reads
        // "x".
        var settings = PayUSettings.TryRead(name => name switch { "Region" => "India", "Environment" => "Test", _ => "x" })!;
        var endpoints = PayUEndpoints.For(settings.Region, settings.Environment);

        Task Verify(HttpStatusCode status, string host) =>
            new PayUClient(new ReplyHandler(status, host), new PluginHttp(TimeProvider.System))
                .VerifyAsync(settings, endpoints, "ORD-1", default);

        // A 500 becomes PayUGatewayException. A 200 whose request message names another host is
        // refused by PluginHttp with PluginHttpException.
        await Assert.ThrowsAsync<PayUGatewayException>(() => Verify(HttpStatusCode.InternalServerError, "test.payu.in"));
        await Assert.ThrowsAsync<PluginHttpException>(() => Verify(HttpStatusCode.OK, "elsewhere.example"));
    }

    /// <summary>Answers every request with one status, as if it had ended on the given host.</summary>
    private sealed class ReplyHandler(HttpStatusCode status, string host) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this);

        /// <summary>
        /// The reply's RequestMessage is replaced by a post to the given host, so the response
        /// appears to have ended there.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status)
            {
                RequestMessage = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/merchant/postservice.php"),
                Content = new StringContent("""{"status":1}"""),
            });
    }
}
