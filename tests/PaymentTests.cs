namespace Renrelia.Plugins.PayU.Tests;

using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Plugins.PayU.Sessions;

/// <summary>Creating a payment, the currency and the settings.</summary>
public class PaymentTests
{
    [Fact]
    public async Task CreatePayment_SignsTheCheckoutFormAndKeepsTheReturnAddress()
    {
        var host = new TestHost();

        var session = await host.Plugin.CreatePaymentAsync(TestHost.Instruction("ORD-1001"), default);

        var form = session.FormFields;
        // The test checkout address is chosen from TestHost's settings, Region India and
        // Environment Test.
        Assert.Equal("https://test.payu.in/_payment", session.RedirectUrl);
        // 49900 minor units become "499.00".
        Assert.Equal(("ORD-1001", "499.00"), (form["txnid"], form["amount"]));
        Assert.Equal((TestHost.CallbackUrl, TestHost.CallbackUrl), (form["surl"], form["furl"]));
        // After the email come five empty udf fields and five empty reserved fields. Ten empty
        // fields need eleven separators before the salt.
        Assert.Equal(
            TestHost.Sha512("merchantkey|ORD-1001|499.00|Hosting plan|Asha|asha@example.in" + new string('|', 11) + "merchantsalt"),
            form["hash"]);
        // The saved address is read through PayUSessionStore over the same store; it is the
        // address a later return redirects to.
        Assert.Equal(TestHost.ReturnUrl, await new PayUSessionStore(host.Store).GetReturnAsync("ORD-1001", default));
    }

    [Fact]
    public async Task CreatePayment_RefusesAReturnAddressThatIsNotHttps()
    {
        var host = new TestHost();

        await Assert.ThrowsAsync<ArgumentException>(() =>
            host.Plugin.CreatePaymentAsync(TestHost.Instruction("ORD-1002", returnUrl: "http://panel.example/back"), default));
        // The refusal comes before anything is saved.
        Assert.Null(await new PayUSessionStore(host.Store).GetReturnAsync("ORD-1002", default));
    }

    [Fact]
    public async Task Currency_OnlyRupeesAreAccepted()
    {
        var plugin = new TestHost().Plugin;

        Assert.True(plugin.AcceptsCurrency("356"));
        Assert.False(plugin.AcceptsCurrency("840"));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            plugin.CreatePaymentAsync(TestHost.Instruction("ORD-7001", currency: "840"), default));
    }

    [Theory]
    [InlineData("Salt", null)]
    [InlineData("Environment", "1")]
    public async Task Settings_MissingOrUnusableReadAsNotConfigured(string name, string? value)
    {
        var configured = new TestHost();
        var answer = await configured.PayAsync("ORD-8001");
        // This host reuses configured.PayU, so ORD-8001 exists there as paid. Checkout and
        // creation send no commands, so a count of 0 at 471 shows this plugin sent none.
        var host = new TestHost(configured.PayU, (name, value));
        var plugin = host.Plugin;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            plugin.CreatePaymentAsync(TestHost.Instruction("ORD-8002"), default));
        Assert.Contains("not configured", error.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            plugin.RefundAsync(new RefundInstruction("refund-8", "ORD-8001", null, 100, 0, "356"), default));
        var status = await plugin.GetStatusAsync("ORD-8001", default);
        // Even a paid order reads as Pending with raw status "unverified" when the settings cannot
        // be used.
        Assert.Equal((GatewayPaymentState.Pending, "unverified"), (status.State, status.RawStatus));
        Assert.Null((await plugin.HandleAsync(new PluginCall("notify", answer), default)).OrderId);
        Assert.Equal(0, host.PayU.CommandsAnswered);
    }
}
