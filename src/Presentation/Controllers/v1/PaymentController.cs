/*
 * Starts and completes online payments for UserPayment records through Parbad with the ZarinPal
 * gateway. Every start path follows the same order: find or create the UserPayment, open an
 * internal payment record through PayAsync, ask Parbad for a gateway request whose callback is
 * Verify, save the request outcome with UpdateRequestResultAsync, then send the client to the
 * gateway or to the configured fail page. Verify fetches and verifies the callback, then tells the
 * internal payment service about a successful payment. The success and fail page addresses come
 * from the SiteSettings section of configuration.
 */
using Common;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Parbad;
using Parbad.AspNetCore;
using Parbad.Gateway.ZarinPal;
using Parbad.InvoiceBuilder;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Services.InternalPayment;
using Symero.Apart.Services.Models.InternalPayment;
using WebFramework.Api;
using Asp.Versioning;

namespace Symero.Apart.Presentation.Controllers.v1
{
    /// <summary>
    /// Versioned API controller. Some actions are anonymous so that payers and the gateway callback
    /// can reach them without a login.
    /// </summary>
    [ApiVersion("1")]
    public class PaymentController : BaseController
    {
        private readonly IOnlinePayment _onlinePayment;
        /// <summary>
        /// Public property rather than a field; it records the payment attempt before the gateway
        /// request and confirms it after verification.
        /// </summary>
        public IInternalPaymentService _internalPaymentService { get; }
        private readonly IRepository<UserPayment> _userPaymentRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IConfiguration _configuration;

        public PaymentController(IOnlinePayment onlinePayment, IInternalPaymentService internalPaymentService, IRepository<UserPayment> userPaymentRepository, IConfiguration configuration, IRepository<User> userRepository)
        {
            _onlinePayment = onlinePayment;
            _internalPaymentService = internalPaymentService;
            _userPaymentRepository = userPaymentRepository;
            _configuration = configuration;
            _userRepository = userRepository;
        }


        /// <summary>
        /// Public short link that the payer opens from an SMS. The DisplayId finds the payment, and
        /// only an unpaid one can be paid again.
        /// </summary>
        [HttpGet("Pay/{PaymentDisplayId}")]
        [AllowAnonymous]
        public virtual async Task<IActionResult> ShortLinkPay(long PaymentDisplayId, CancellationToken cancellationToken)
        {
            // A paid or unknown DisplayId gives null and leads to the fail page.
            var userPayment = await _userPaymentRepository.Table.Include(p=>p.User).FirstOrDefaultAsync(p=>p.DisplayId == PaymentDisplayId && p.IsPaid==false,cancellationToken);

            if (userPayment == null)
            {
                return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress);
            }

            // The gateway is fixed to ZarinPal on every start path.
            string gateway = "ZarinPal";

            // The internal record is made first because its InternalPaymentId is put in the
            // invoice description below.
            var internalPaymentResponse = await _internalPaymentService.PayAsync(
                new InternalPaymentPayRequestDto() { Gateway = gateway, Price = userPayment.Amount, UserPaymentId = userPayment.Id },
                cancellationToken);

            // Parbad builds the invoice from this callback. An automatically incremented tracking
            // number ties the callback in Verify back to this request.
            var requestResult = await _onlinePayment.RequestAsync(
                invoice =>
                {
                    // The amount is cut to an int before multiplying by 10. For example, an Amount
                    // of 15000.75 becomes 15000, then 150000. Amounts above int.MaxValue do not
                    // fit this cast.
                    invoice
                        .UseAutoIncrementTrackingNumber()
                        .SetAmount((Money)(long)((int)userPayment.Amount * 10))
                        .SetCallbackUrl(Url.Action("Verify", "Payment", null, Request.Scheme))
                        .SetGateway(gateway)
                        .SetZarinPalData(new ZarinPalInvoice(description: $"فاکتور {internalPaymentResponse.InternalPaymentId}"));
                },
                cancellationToken);

            // The gateway's answer is always recorded, successful or not, before the client is
            // redirected.
            await _internalPaymentService.UpdateRequestResultAsync(
                internalPaymentResponse.InternalPaymentId,
                requestResult.IsSucceed,
                requestResult.TrackingNumber,
                requestResult.Status.ToString(),
                requestResult.Message,
                cancellationToken);

           
            // On success a small HTML page is returned that forwards the browser with a
            // zero-second meta refresh, instead of an HTTP redirect.
            if (requestResult.IsSucceed)
            {
                // The gateway's payment page address from Parbad's transporter descriptor.
                var redirectUrl = requestResult.GatewayTransporter.Descriptor.Url;
                var htmlContent = $@"
<html>
<head>
    <meta charset='UTF-8'>
</head>
<body>
    <p>درحال انتقال به صفحه ی پرداخت...</p>
    <meta http-equiv='refresh' content='0;url={redirectUrl}' />
</body>
</html>";
                return Content(htmlContent, "text/html");
            }

            // A failed gateway request sends the payer to the configured fail page.
            return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress);

        }


        /// <summary>
        /// Anonymous form post used to start a payment by its Guid id. The posted price and gateway
        /// are not used: the gateway is replaced with ZarinPal and the amount comes from the stored
        /// payment.
        /// </summary>
        [HttpPost("[action]")]
        [AllowAnonymous]

        public virtual async Task<IActionResult> PayByFormData([FromForm]decimal price, [FromForm] string gateway, [FromForm] Guid paymentId)
        {
            

            // Overrides whatever gateway the form sent.
            gateway = "ZarinPal";

            // Only an unpaid payment can be started; otherwise 400 is returned with a message.
            var payment = await _userPaymentRepository.Table.FirstOrDefaultAsync(p=>p.Id==paymentId && p.IsPaid==false);

            if (payment == null)
            {
                return BadRequest("چنین پرداختی وجود ندارد.");
            }

            // CancellationToken.None is passed on every call here, so a client disconnect does not
            // stop the payment steps.
            var internalPaymentResponse = await _internalPaymentService.PayAsync(
                new InternalPaymentPayRequestDto() { Gateway = gateway, Price = payment.Amount, UserPaymentId = payment.Id, UserId = payment.UserId },
                CancellationToken.None);

            // Unlike the other paths, the decimal Amount is multiplied by 10 without an int cast.
            // For example, 15000.75 becomes 150007.5 before the conversion to Money.
            var requestResult = await _onlinePayment.RequestAsync(
                invoice =>
                {
                    invoice
                        .UseAutoIncrementTrackingNumber()
                        .SetAmount((Money)(payment.Amount * 10))
                        .SetCallbackUrl(Url.Action("Verify", "Payment", null, Request.Scheme))
                        .SetGateway(gateway)
                        .SetZarinPalData(new ZarinPalInvoice(description: $"فاکتور {internalPaymentResponse.InternalPaymentId}"));
                },
                CancellationToken.None);

            // The request outcome is recorded the same way as in the other start paths.
            await _internalPaymentService.UpdateRequestResultAsync(
                internalPaymentResponse.InternalPaymentId,
                requestResult.IsSucceed,
                requestResult.TrackingNumber,
                requestResult.Status.ToString(),
                requestResult.Message,
                CancellationToken.None);


            // Lets Parbad send the browser to the gateway with its own transport result, instead
            // of a hand-made HTML page.
            if (requestResult.IsSucceed)
            {
                return requestResult.GatewayTransporter.TransportToGateway();
            }

            return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress);

        }


        /// <summary>
        /// Always returns 200 OK; no price or gateway check happens.
        /// </summary>
        [HttpPost("[action]")]
        public virtual async Task<IActionResult> ValidatePay(decimal price, string gateway, CancellationToken cancellationToken)
        {

            if (gateway == "")
            {
                gateway = "ZarinPal";
            }


            return Ok();
        }


        /// <summary>
        /// Authenticated version of the start flow for an existing payment, chosen by PaymentId. It
        /// returns the gateway URL as data so the client can navigate itself.
        /// </summary>
        [HttpPost("[action]")]
        public virtual async Task<IActionResult> Pay(Models.Payment.InternalPaymentPayRequestDto requestDto,CancellationToken cancellationToken)
        {
            // Looked up by id alone, with no IsPaid filter and no owner check.
            var userPayment = await _userPaymentRepository.Table.Include(p => p.User).FirstOrDefaultAsync(p => p.Id == requestDto.PaymentId, cancellationToken);

            string gateway = "ZarinPal";

            var internalPaymentResponse = await _internalPaymentService.PayAsync(
                new InternalPaymentPayRequestDto() { Gateway = gateway, Price = userPayment.Amount, UserPaymentId = requestDto.PaymentId },
                cancellationToken);

            var requestResult = await _onlinePayment.RequestAsync(
                invoice =>
                {
                    invoice
                        .UseAutoIncrementTrackingNumber()
                        .SetAmount((Money)(long)((int)userPayment.Amount * 10))
                        .SetCallbackUrl(Url.Action("Verify", "Payment", null, Request.Scheme))
                        .SetGateway(gateway)
                        .SetZarinPalData(new ZarinPalInvoice(description: $"فاکتور {internalPaymentResponse.InternalPaymentId}"));
                },
                cancellationToken);

            await _internalPaymentService.UpdateRequestResultAsync(
                internalPaymentResponse.InternalPaymentId,
                requestResult.IsSucceed,
                requestResult.TrackingNumber,
                requestResult.Status.ToString(),
                requestResult.Message,
                cancellationToken);


            if (requestResult.IsSucceed)
            {
                // The URL is returned in the response body instead of as a redirect.
                return Ok(requestResult.GatewayTransporter.Descriptor.Url);
            }

            return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress);

        }


        /// <summary>
        /// Wallet top-up: creates a new unpaid UserPayment for the signed-in user, then runs the
        /// same gateway flow.
        /// </summary>
        [HttpPost("[action]")]
        public virtual async Task<IActionResult> IncreaseBalance(Models.Payment.IncreaseBalanceRequestDto model,CancellationToken cancellationToken)
        {
            // The user id comes from the authenticated identity and is compared as a string with
            // the Guid's ToString().
            var userId = HttpContext.User.Identity.GetUserId();

            // FirstAsync throws if no user matches the id.
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId,cancellationToken);
            
            // The new payment is tagged as a panel balance increase paid through Parbad. AddAsync
            // returns it, so its generated Id can be passed to PayAsync.
            var newPayment = await _userPaymentRepository.AddAsync(new UserPayment()
                {
                    Amount = model.Amount,
                    IsPaid = false,
                    PayBy = PayBy.Parbad,
                    UserPaymentSource = UserPaymentSource.PanelIncreaseBalance,
                    User = user,
                    UserPaymentType = UserPaymentType.IncreaseBalance,
                }, cancellationToken);

            string gateway = "ZarinPal";

            var internalPaymentResponse = await _internalPaymentService.PayAsync(
                new InternalPaymentPayRequestDto() { Gateway = gateway, Price = newPayment.Amount, UserPaymentId = newPayment.Id },
                cancellationToken);

            var requestResult = await _onlinePayment.RequestAsync(
                invoice =>
                {
                    invoice
                        .UseAutoIncrementTrackingNumber()
                        .SetAmount((Money)(long)((int)newPayment.Amount * 10))
                        .SetCallbackUrl(Url.Action("Verify", "Payment", new { increaseBalance=true}, Request.Scheme))
                        .SetGateway(gateway)
                        .SetZarinPalData(new ZarinPalInvoice(description: $"فاکتور {internalPaymentResponse.InternalPaymentId}"));
                },
                cancellationToken);

            await _internalPaymentService.UpdateRequestResultAsync(
                internalPaymentResponse.InternalPaymentId,
                requestResult.IsSucceed,
                requestResult.TrackingNumber,
                requestResult.Status.ToString(),
                requestResult.Message,
                cancellationToken);


            if (requestResult.IsSucceed)
            {
                // The top-up also returns the gateway URL in the body rather than redirecting.
                return Ok(requestResult.GatewayTransporter.Descriptor.Url);
            }

            return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress);

        }

        /// <summary>
        /// Gateway callback, accepted as GET or POST and without login, and hidden from the API
        /// description. Parbad reads the payment details from the current request.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [AllowAnonymous]
        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual async Task<ActionResult> Verify([FromQuery] bool increaseBalance, CancellationToken cancellationToken)
        {

            // The query suffix is added to every redirect below so that the target page knows a
            // top-up was involved.
            string urlQueryParams = "";

            if (increaseBalance)
            {
                urlQueryParams+= "?increaseBalance=true";
            }
            // FetchAsync matches the callback to the earlier request through the tracking number.
            var fetchResult = await _onlinePayment.FetchAsync(cancellationToken);

            // Any status other than ReadyForVerifying, such as a cancelled or already handled
            // payment, goes straight to the fail page without verifying.
            if (fetchResult.Status != PaymentFetchResultStatus.ReadyForVerifying)
            {
                return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress+ urlQueryParams);
            }

            // Asks the gateway to confirm the transaction.
            var verifyResult = await _onlinePayment.VerifyAsync(fetchResult, cancellationToken);

            if (verifyResult.IsSucceed)
            {
                // Both IsSucceed and a Succeed status are needed before the internal record is
                // marked paid. Any other status goes to the fail page.
                if (verifyResult.Status == PaymentVerifyResultStatus.Succeed)
                {
                    // Passes the tracking number, the gateway's transaction code and the verified
                    // amount, so the internal service can find and settle the matching payment.
                    await _internalPaymentService.VerifyPaymentAsync(
                        verifyResult.TrackingNumber,
                        verifyResult.TransactionCode,
                        verifyResult.Amount.Value,
                        cancellationToken);

                    return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.SuccessPageRedirectAddress + urlQueryParams);
                }
                else
                {
                    return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress + urlQueryParams);
                }
            }

            return Redirect(_configuration.GetSection("SiteSettings").Get<SiteSettings>().ParbadSettings.FailPageRedirectAddress + urlQueryParams);
        }

    }
}
