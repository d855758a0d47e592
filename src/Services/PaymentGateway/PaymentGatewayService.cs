/*
 * Starts an online ZarinPal payment through Parbad for an existing user payment. It checks that
 * the user exists, opens an internal payment record and requests an invoice that carries that
 * record's id. It then records the gateway's answer on the internal record and returns either the
 * gateway URL or the configured fail page. PayAsync must run before RequestAsync because the
 * invoice text needs the InternalPaymentId, and UpdateRequestResultAsync needs the tracking number
 * from the request.
 */
using Symero.Apart.Services.InternalPayment;
using Symero.Apart.Services.Models.InternalPayment;
using Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Parbad;
using Symero.Apart.Domain.Payments;
using Parbad.AspNetCore;
using Parbad.Gateway.ZarinPal;
using Parbad.InvoiceBuilder;
using System.Net.Http;

namespace Symero.Apart.Services.PaymentGateway;

public class PaymentGatewayService : IPaymentGateway, IScopedDependency
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<PaymentGatewayService> _logger;
    private readonly string _failPageRedirectAddress; 
    private readonly IOnlinePayment _onlinePayment;
    public IInternalPaymentService _internalPaymentService { get; }
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<Entities.User> _userRepository;
    public PaymentGatewayService(
        IConfiguration configuration,
        ILogger<PaymentGatewayService> logger,
        IOnlinePayment onlinePayment, IInternalPaymentService internalPaymentService,
        IRepository<UserPayment> userPaymentRepository, IRepository<Entities.User> userRepository)
    {
        var siteSettings = configuration.GetSection(nameof(SiteSettings)).Get<SiteSettings>();
        _onlinePayment = onlinePayment;

        _internalPaymentService = internalPaymentService;
        _userPaymentRepository = userPaymentRepository;
        _userRepository = userRepository;
        _failPageRedirectAddress = siteSettings.ParbadSettings.FailPageRedirectAddress;

        _logger = logger;

    }
    public async Task<CreateTransactionOutput> CreateTransaction(CreateTransactionInput input, CancellationToken cancellationToken)
    {
        // The result is discarded; FirstAsync throws when no user's Id text equals input.UserId,
        // so this only checks that the user exists.
        await _userRepository.Table.FirstAsync(p => p.Id.ToString() == input.UserId, cancellationToken);

        // The same name is recorded on the internal payment and passed to SetGateway, keeping the
        // two consistent.
        const string gateway = "ZarinPal";

        // User, Payment and UserId on the request stay unset; only the gateway, price and user
        // payment link are filled.
        var internalPaymentResponse = await _internalPaymentService.PayAsync(new InternalPaymentPayRequestDto
        {
            Gateway = gateway,
            Price = input.Amount,
            UserPaymentId = input.UserPaymentId
        }
       , cancellationToken);
        var requestResult = await _onlinePayment.RequestAsync(invoice =>
        {
            
            // The cast truncates before multiplying, so 1500.75 becomes 1500 and the invoice
            // amount becomes 15000. Parbad assigns the auto-increment tracking number that is
            // later stored on the internal payment.
            invoice
               .UseAutoIncrementTrackingNumber().SetAmount(new Money((int)input.Amount * 10))
               .SetCallbackUrl(input.CallbackUrl).SetGateway(gateway).SetZarinPalData(new ZarinPalInvoice($"فاکتور {internalPaymentResponse.InternalPaymentId}", null, null));

        }, cancellationToken);

       
        //بروز رسانی درگاه پرداخت و تراکنش داخلی
        await _internalPaymentService.UpdateRequestResultAsync(internalPaymentResponse.InternalPaymentId,
            success: requestResult.IsSucceed, trackingNumber: requestResult.TrackingNumber,
            status: requestResult.Status.ToString(), message: requestResult.Message,
            cancellationToken: cancellationToken);
        // A failed request has still been recorded above. The caller gets the fail page with no
        // reason attached.
        if (requestResult.IsSucceed)
        {
            // Called only on success, before the descriptor's URL is returned to the caller as the
            // redirect target.
            requestResult.GatewayTransporter.TransportToGateway();

            return new CreateTransactionOutput
            {
                IsSuccess = true,
                RedirectUrl = requestResult.GatewayTransporter.Descriptor.Url
            };

        }
        return new CreateTransactionOutput
        {
            IsSuccess = false,
            RedirectUrl = _failPageRedirectAddress
        };

    }

}
