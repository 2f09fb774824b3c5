namespace Renrelia.Plugins.PayU.Tests;

using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Plugins.PayU.Gateway;

/// <summary>Status by command, refund and refund state.</summary>
public class GatewayTests
{
    [Fact]
    public async Task Status_ReadsPaidFailedAndUnseenOrders()
    {
        var host = new TestHost();
        var paid = await host.PayAsync("ORD-4001");
        await host.PayAsync("ORD-4002", paid: false);

        var settled = await host.Plugin.GetStatusAsync("ORD-4001", default);

        Assert.Equal((GatewayPaymentState.Settled, paid["mihpayid"], 49900L), (settled.State, settled.TransactionId, settled.AmountMinor));
        Assert.Equal(GatewayPaymentState.Failed, (await host.Plugin.GetStatusAsync("ORD-4002", default)).State);
        Assert.Equal(GatewayPaymentState.Pending, (await host.Plugin.GetStatusAsync("ORD-4003", default)).State);
    }

    [Fact]
    public async Task Refund_IsQueuedOnceAndRefusedPastWhatIsLeft()
    {
        var host = new TestHost();
        var paid = await host.PayAsync("ORD-5001");
        var first = new RefundInstruction("refund-1", "ORD-5001", null, 10000, 0, "356");

        var started = await host.Plugin.StartRefundAsync(first, default);
        // Counted after the first refund. Repeating refund-1 must reuse the saved reference
        // without a command, so only refund-2 adds one.
        var commands = host.PayU.CommandsAnswered;
        var again = await host.Plugin.RefundAsync(first, default);
        await host.Plugin.RefundAsync(new RefundInstruction("refund-2", "ORD-5001", paid["mihpayid"], 39900, 10000, "356"), default);

        Assert.Equal(PaymentRefundState.Pending, started.State);
        Assert.True(started.Reference.All(char.IsAsciiDigit));
        Assert.Equal(started.Reference, again);
        Assert.Equal(commands + 1, host.PayU.CommandsAnswered);
        await Assert.ThrowsAsync<PayUGatewayException>(() =>
            host.Plugin.RefundAsync(new RefundInstruction("refund-3", "ORD-5001", paid["mihpayid"], 100, 49900, "356"), default));
    }

    [Fact]
    public async Task Refund_SentBeforeWithNoSavedAnswerIsRecoveredByItsToken()
    {
        var host = new TestHost();
        await host.PayAsync("ORD-5002");
        var refund = new RefundInstruction("refund-4", "ORD-5002", null, 10000, 0, "356");
        await host.Plugin.RefundAsync(refund, default);

        var recovered = await new TestHost(host.PayU).Plugin.RefundAsync(refund, default);

        Assert.Equal(PayURefundToken.From("refund-4"), recovered);
    }

    [Fact]
    public async Task RefundState_ReadsTheQueuedRefundAndRefusesANonDigitReference()
    {
        var host = new TestHost();
        await host.PayAsync("ORD-6001");
        var refund = new RefundInstruction("refund-6", "ORD-6001", null, 10000, 0, "356");
        var reference = await host.Plugin.RefundAsync(refund, default);

        var state = await host.Plugin.GetRefundStateAsync(refund, reference, default);

        Assert.Equal(PaymentRefundResult.Completed(reference), state);
        // A token is not all digits, unlike the references checked at 369, and asking for its
        // state throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.Plugin.GetRefundStateAsync(refund, PayURefundToken.From("refund-6"), default));
    }
}
