// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How the host reads a payment.</summary>
public enum GatewayPaymentState
{
    Unknown,
    Pending,
    Settled,
    Failed,
}

/// <summary>How the host reads a refund.</summary>
public enum PaymentRefundState
{
    Unknown,
    Pending,
    Succeeded,
    Failed,
}
