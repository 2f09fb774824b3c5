namespace Renrelia.Plugins.PayU.Tests;

using Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>The browser return and the server-to-server notification.</summary>
public class CallbackTests
{
    private static readonly PluginReply Refused = new(400);

    [Fact]
    public async Task Return_RedirectsToTheSavedAddressAndRefusesATamperedReply()
    {
        var host = new TestHost();
        var answer = await host.PayAsync("ORD-2001");

        var reply = await host.Plugin.HandleAsync(new PluginCall("return", answer), default);
        var tampered = new Dictionary<string, string>(answer) { ["amount"] = "1.00" };

        Assert.Equal(new PluginReply(302, TestHost.ReturnUrl, "ORD-2001"), reply);
        Assert.Equal(Refused, await host.Plugin.HandleAsync(new PluginCall("return", tampered), default));
    }

    [Fact]
    public async Task Return_RefusesATransactionWithNoSavedReturnAddress()
    {
        var host = new TestHost();
        var answer = await host.PayAsync("ORD-2002");
        var otherHost = new TestHost(host.PayU);

        Assert.Equal(Refused, await otherHost.Plugin.HandleAsync(new PluginCall("return", answer), default));
    }

    [Fact]
    public async Task Notification_IsAcknowledgedAndRefusedWhenForged()
    {
        var host = new TestHost();
        var answer = await host.PayAsync("ORD-3001", paid: false);
        var forged = new Dictionary<string, string>(answer) { ["status"] = "success" };

        Assert.Equal(new PluginReply(200, null, "ORD-3001"), await host.Plugin.HandleAsync(new PluginCall("notify", answer), default));
        Assert.Equal(Refused, await host.Plugin.HandleAsync(new PluginCall("notify", forged), default));
    }
}
