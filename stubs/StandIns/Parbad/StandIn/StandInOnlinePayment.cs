// Stand-in for the Parbad online-payment package: the IOnlinePayment that ParbadBuilder registers (in memory, ZarinPal only).
using Microsoft.AspNetCore.Http;
using Parbad.Gateway.ZarinPal;
using Parbad.InvoiceBuilder;

namespace Parbad.StandIn;

internal sealed class StandInOnlinePayment : IOnlinePayment
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly StandInSettings _settings;

    public StandInOnlinePayment(IHttpContextAccessor httpContextAccessor, StandInSettings settings)
    {
        _httpContextAccessor = httpContextAccessor;
        _settings = settings;
    }

    /// <summary>
    /// No request reaches ZarinPal in this stub: the payment is added to the in-memory
    /// PaymentLedger and the StartPay address is built locally. Parbad's ZarinPal gateway, by
    /// contrast, first asks ZarinPal's service for the payment.
    /// </summary>
    public Task<IPaymentRequestResult> RequestAsync(Action<IInvoiceBuilder> configureInvoice, CancellationToken cancellationToken = default)
    {
        if (configureInvoice == null)
            throw new ArgumentNullException(nameof(configureInvoice));
        cancellationToken.ThrowIfCancellationRequested();

        var draft = new InvoiceDraft();
        configureInvoice(draft);

        if (draft.CallbackUrl == null)
            throw new InvalidOperationException("The invoice has no callback URL (SetCallbackUrl).");
        if (draft.Amount == null)
            throw new InvalidOperationException("The invoice has no amount (SetAmount).");

        // Any gateway but ZarinPal fails in this stub, unlike Parbad, which serves every gateway
        // added to its builder.
        if (!string.Equals(draft.GatewayName, ZarinPalGateway.Name, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<IPaymentRequestResult>(RequestFailed(draft, $"Gateway '{draft.GatewayName}' is not configured."));

        ZarinPalGatewayAccount account = _settings.ZarinPalAccounts.FirstOrDefault();
        if (account == null)
            return Task.FromResult<IPaymentRequestResult>(RequestFailed(draft, "No ZarinPal account is configured."));

        decimal amount = draft.Amount.Value.Value;
        if (amount <= 0)
            return Task.FromResult<IPaymentRequestResult>(RequestFailed(draft, "The amount must be greater than zero."));

        string host = account.IsSandbox ? "https://sandbox.zarinpal.com" : "https://www.zarinpal.com";
        PaymentLedger.Entry record = PaymentLedger.Add(_settings.MinimumTrackingNumber, amount,
            trackingNumber => $"{host}/pg/StartPay/A{trackingNumber.ToString().PadLeft(35, '0')}");

        IPaymentRequestResult result = new RequestResult
        {
            TrackingNumber = record.TrackingNumber,
            Amount = amount,
            IsSucceed = true,
            Message = "The payment request was accepted; the buyer can go to the gateway.",
            Status = PaymentRequestResultStatus.Succeed,
            GatewayTransporter = new Transporter(new GatewayTransporterDescriptor(record.GatewayUrl)),
        };
        return Task.FromResult(result);
    }

    /// <summary>
    /// Only the tracking-number field of the callback is read in this stub, unlike Parbad, which
    /// also reads the fields the gateway sends back.
    /// </summary>
    public async Task<IPaymentFetchResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        HttpRequest request = _httpContextAccessor.HttpContext?.Request;
        if (request == null)
            return FetchFailed(0, "There is no current HTTP request to read the payment from.");

        string value = request.Query[PaymentLedger.TrackingNumberField];
        if (string.IsNullOrEmpty(value) && request.HasFormContentType)
        {
            IFormCollection form = await request.ReadFormAsync(cancellationToken);
            value = form[PaymentLedger.TrackingNumberField];
        }

        if (string.IsNullOrEmpty(value))
            return FetchFailed(0, $"The request has no '{PaymentLedger.TrackingNumberField}'.");
        if (!long.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long trackingNumber))
            return FetchFailed(0, $"'{value}' is not a tracking number.");
        if (!PaymentLedger.TryGet(trackingNumber, out PaymentLedger.Entry record))
            return FetchFailed(trackingNumber, "No payment was requested with this tracking number.");

        if (record.IsVerified)
        {
            return new FetchResult
            {
                TrackingNumber = trackingNumber,
                Amount = record.Amount,
                IsSucceed = false,
                Message = "The payment has already been processed.",
                Status = PaymentFetchResultStatus.AlreadyProcessed,
            };
        }

        return new FetchResult
        {
            TrackingNumber = trackingNumber,
            Amount = record.Amount,
            IsSucceed = true,
            Message = "The payment is ready for verifying.",
            Status = PaymentFetchResultStatus.ReadyForVerifying,
        };
    }

    /// <summary>
    /// The outcome comes only from the in-memory ledger in this stub. Parbad, by contrast, sends a
    /// verification request to the gateway.
    /// </summary>
    public Task<IPaymentVerifyResult> VerifyAsync(IPaymentFetchResult fetchResult, CancellationToken cancellationToken = default)
    {
        if (fetchResult == null)
            throw new ArgumentNullException(nameof(fetchResult));
        cancellationToken.ThrowIfCancellationRequested();

        long trackingNumber = fetchResult.TrackingNumber;
        IPaymentVerifyResult result = PaymentLedger.Verify(trackingNumber, out PaymentLedger.Entry record) switch
        {
            PaymentLedger.VerifyOutcome.Verified => new VerifyResult
            {
                TrackingNumber = trackingNumber,
                Amount = record.Amount,
                IsSucceed = true,
                Message = "The payment was verified.",
                Status = PaymentVerifyResultStatus.Succeed,
                TransactionCode = record.TransactionCode,
            },
            PaymentLedger.VerifyOutcome.AlreadyVerified => new VerifyResult
            {
                TrackingNumber = trackingNumber,
                Amount = record.Amount,
                IsSucceed = false,
                Message = "The payment has already been verified.",
                Status = PaymentVerifyResultStatus.AlreadyVerified,
                TransactionCode = record.TransactionCode,
            },
            PaymentLedger.VerifyOutcome.NotPaid => new VerifyResult
            {
                TrackingNumber = trackingNumber,
                Amount = record.Amount,
                IsSucceed = false,
                Message = "The gateway reports that the payment was not paid.",
                Status = PaymentVerifyResultStatus.Failed,
            },
            _ => new VerifyResult
            {
                TrackingNumber = trackingNumber,
                IsSucceed = false,
                Message = "No payment was requested with this tracking number.",
                Status = PaymentVerifyResultStatus.Failed,
            },
        };
        return Task.FromResult(result);
    }

    private static RequestResult RequestFailed(InvoiceDraft draft, string message) => new()
    {
        Amount = draft.Amount ?? default,
        IsSucceed = false,
        Message = message,
        Status = PaymentRequestResultStatus.Failed,
    };

    private static FetchResult FetchFailed(long trackingNumber, string message) => new()
    {
        TrackingNumber = trackingNumber,
        IsSucceed = false,
        Message = message,
        Status = PaymentFetchResultStatus.Failed,
    };

    private abstract class Result : IPaymentResult
    {
        public long TrackingNumber { get; init; }
        public Money Amount { get; init; }
        public bool IsSucceed { get; init; }
        public string Message { get; init; }
    }

    private sealed class RequestResult : Result, IPaymentRequestResult
    {
        public PaymentRequestResultStatus Status { get; init; }
        public IGatewayTransporter GatewayTransporter { get; init; }
    }

    private sealed class FetchResult : Result, IPaymentFetchResult
    {
        public PaymentFetchResultStatus Status { get; init; }
    }

    private sealed class VerifyResult : Result, IPaymentVerifyResult
    {
        public PaymentVerifyResultStatus Status { get; init; }
        public string TransactionCode { get; init; }
    }

    private sealed class Transporter : IGatewayTransporter
    {
        public Transporter(GatewayTransporterDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public GatewayTransporterDescriptor Descriptor { get; }
    }
}
