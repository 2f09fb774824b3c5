namespace Renrelia.Plugins.PayU.Configuration;

/// <summary>PayU's addresses for one region and environment.</summary>
/// <param name="Payment">Where the customer's browser posts the Hosted Checkout form.</param>
/// <param name="PostService">Where back-office commands are posted.</param>
internal sealed record PayUEndpoints(Uri Payment, Uri PostService)
{
    /// <summary>PayU India's documented addresses.</summary>
    public static PayUEndpoints For(PayURegion region, PayUEnvironment environment) => (region, environment) switch
    {
        (PayURegion.India, PayUEnvironment.Test) => new(
            new Uri("https://test.payu.in/_payment"),
            new Uri("https://test.payu.in/merchant/postservice.php?form=2")),
        (PayURegion.India, PayUEnvironment.Production) => new(
            new Uri("https://secure.payu.in/_payment"),
            new Uri("https://info.payu.in/merchant/postservice.php?form=2")),
        _ => throw new ArgumentOutOfRangeException(nameof(environment)),
    };
}
