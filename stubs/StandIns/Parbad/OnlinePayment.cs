// Stand-in for the Parbad online-payment package: IOnlinePayment, its results and statuses (namespace Parbad).
using Parbad.InvoiceBuilder;

namespace Parbad;

/// <summary>
/// Request, fetch and verify of an online payment. The stand-in behind it (Parbad.StandIn) keeps
/// invoices in memory and answers "not paid" on verify unless a test has called
/// Parbad.StandIn.PaymentLedger.MarkPaid for the tracking number.
/// </summary>
public interface IOnlinePayment
{
    /// <summary>Records an invoice and hands back a tracking number and the gateway's address.</summary>
    Task<IPaymentRequestResult> RequestAsync(Action<IInvoiceBuilder> configureInvoice, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the tracking number of the current HTTP request (the gateway's call back to the
    /// invoice's callback URL: query string or form field "trackingNumber") and reports whether
    /// the payment is ready for verifying or already processed.
    /// </summary>
    Task<IPaymentFetchResult> FetchAsync(CancellationToken cancellationToken = default);

    /// <summary>Verifies a fetched payment with the gateway.</summary>
    Task<IPaymentVerifyResult> VerifyAsync(IPaymentFetchResult fetchResult, CancellationToken cancellationToken = default);
}

public interface IPaymentResult
{
    long TrackingNumber { get; }
    Money Amount { get; }
    bool IsSucceed { get; }
    string Message { get; }
}

public interface IPaymentRequestResult : IPaymentResult
{
    PaymentRequestResultStatus Status { get; }
    IGatewayTransporter GatewayTransporter { get; }
}

public interface IPaymentFetchResult : IPaymentResult
{
    PaymentFetchResultStatus Status { get; }
}

public interface IPaymentVerifyResult : IPaymentResult
{
    PaymentVerifyResultStatus Status { get; }
    string TransactionCode { get; }
}

public enum PaymentRequestResultStatus
{
    Succeed,
    Failed,
}

public enum PaymentFetchResultStatus
{
    ReadyForVerifying,
    AlreadyProcessed,
    Failed,
}

public enum PaymentVerifyResultStatus
{
    Succeed,
    Failed,
    AlreadyVerified,
}

/// <summary>Takes the buyer to the gateway's payment page.</summary>
public interface IGatewayTransporter
{
    GatewayTransporterDescriptor Descriptor { get; }
}

public sealed class GatewayTransporterDescriptor
{
    public GatewayTransporterDescriptor(string url)
    {
        Url = url;
    }

    /// <summary>The gateway's payment page for this payment.</summary>
    public string Url { get; }
}
