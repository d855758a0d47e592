/*
 * Exposes versioned HTTP endpoints for buying internet packages and direct mobile charges and for
 * checking and paying bills through IInaxService, and records each purchase as an order. The
 * direct endpoints create an order through IOrderService, call the Inax service, and then complete
 * or fail the order depending on response.IsSuccess(). The gateway endpoints instead pass the
 * serialized purchase to IOrderServiceWithGateway, which returns a bank redirect URL whose return
 * target is VerifyOrderPayment. That callback fetches and verifies the payment with Parbad's
 * IOnlinePayment, processes the order, notifies the user and redirects to the configured success
 * or fail page.
 */
using Asp.Versioning;
using Common;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Parbad;
using Symero.Apart.Domain.Order;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Product;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.EndUser.Services.Wallet;
using Symero.Apart.Presentation.Models.Inax;
using Symero.Apart.Services.Inax;
using Symero.Apart.Services.Order;
using Symero.Apart.Services.PushNotification;
using Symero.Apart.Services.Services.ShortMessageService;
using WebFramework.Api;
using Order = Symero.Apart.Domain.Order.Order;
using Product = Symero.Apart.Domain.Product.Product;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class InaxController : BaseController
{
    private readonly ISmsSender _smsSender;
    private readonly IInaxService _inaxService;
    private readonly IOnlinePayment _onlinePayment;
    private readonly IOrderService _orderService;
    private readonly IOrderServiceWithGateway _orderServiceWithGateway;
    /// <summary>
    /// Both redirect addresses come from SiteSettings.ParbadSettings, are read once per controller
    /// instance, and are the only targets VerifyOrderPayment redirects to.
    /// </summary>
    private readonly string _failPageRedirectAddress;
    private readonly string _successPageRedirectAddress;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IWalletService _walletService;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly INotificationService _notificationService;
    private readonly IPushNotificationService _pushNotificationService;


    public InaxController(ISmsSender smsSender, IConfiguration configuration, IInaxService inaxService,
        IRepository<User> userRepository, IOnlinePayment onlinePayment,
        IRepository<UserPayment> userPaymentRepository, IWalletService walletService,
        IRepository<Order> orderRepository, IRepository<Product> productRepository, IOrderService orderService, INotificationService notificationService, IPushNotificationService pushNotificationService, IOrderServiceWithGateway orderServiceWithGateway)
    {
        _smsSender = smsSender;
        // Only the two Parbad redirect addresses are kept from the bound settings object; the rest
        // of it is discarded after construction.
        var siteSettings = configuration.GetSection(nameof(SiteSettings)).Get<SiteSettings>();
        _inaxService = inaxService;
        _userRepository = userRepository;
        _userPaymentRepository = userPaymentRepository;
        _orderRepository = orderRepository;
        _productRepository = productRepository;
        _orderService = orderService;
        _orderServiceWithGateway = orderServiceWithGateway;
        _onlinePayment = onlinePayment;
        _walletService = walletService;
        _notificationService = notificationService;
        _pushNotificationService = pushNotificationService;
        _failPageRedirectAddress = siteSettings.ParbadSettings.FailPageRedirectAddress;
        _successPageRedirectAddress = siteSettings.ParbadSettings.SuccessPageRedirectAddress;
    }


    /// <summary>
    /// Anonymous read of the product list, passed through unchanged; any exception is turned into a
    /// 500 with a fixed text, so exception details never reach the client.
    /// </summary>
    [HttpGet("products"),AllowAnonymous]
    public async Task<IActionResult> GetProducts()
    {
        try
        {
            var result = await _inaxService.GetProducts();
            return Ok(result);
            
        }
        catch (Exception)
        {
            return StatusCode(500, "Internal server error");
        }
    }


    /// <summary>
    /// Checks a bill by BillId and PayId without creating an order or touching the wallet; the
    /// cancellation token is accepted but not passed on.
    /// </summary>
    [HttpPut("bill")]
    public async Task<IActionResult> CheckBill(CheckBillRequestModel model, CancellationToken cancellationToken)
    {
        try
        {
            var input = new CheckInaxBillInput
            {
                BillId = model.BillId,
                PayId = model.PayId
            };

            var result = await _inaxService.CheckBill(input);
            return Ok(result);
        }
        catch(Exception)
        {
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPost("internet")]
    public async Task<IActionResult> BuyInternet(BuyInternetRequestModel model, CancellationToken cancellationToken)
    {
        string userId = HttpContext.User.Identity.GetUserId();
        // Declared outside the try so the catch block can still see whatever CreateOrder produced
        // and fail that order.
        Order order = null;
        UserPayment userPayment = null;

        try
        {
            var random = new Random();
            // Random.Next excludes its upper bound, so the value lies between 1000000 and 9999998
            // and always has seven digits; it is sent to Inax as OrderId and is also stored inside
            // the order's request JSON.
            int randomNumber = random.Next(1000000, 9999999);
            
            var data = new BuyInternetInput
            {
                Id = model.InaxProductId,
                InternetType = model.InternetType,
                Mobile = model.Mobile,
                OperatorName = model.OperatorName,
                SimType = model.SimType,
                OrderId = randomNumber
            };


            // The serialized input is saved with the order, so the stored request matches what is
            // sent to Inax.
            var inputRequest = JsonConvert.SerializeObject(data);
            (order, userPayment) =
                await _orderService.CreateOrder(userId, model.ProductId,  model.Amount,inputRequest, cancellationToken);
            
            
            // Inax is called only after the order exists, so every provider call has an order to
            // complete or fail.
            var response = await _inaxService.BuyInternet(data);
            

            // Both outcomes store the serialized provider response on the order; the response is
            // returned with 200 either way, so clients must inspect it to tell success from
            // failure.
            if (response.IsSuccess())
            { 
                await _orderService.CompleteOrder(order, JsonConvert.SerializeObject(response), cancellationToken);
                             
            }
            else
            {
                await _orderService.FailOrder(order, userPayment, JsonConvert.SerializeObject(response), cancellationToken);
            }
             
            
            return Ok(response);
        }
        catch(Exception ex)
        {
            // If CreateOrder itself threw, order is null and the null-conditional comparison is
            // false, so nothing is failed; an order whose status is no longer InProgress is also
            // left as it is. The exception message is stored as a JSON string.
            if (order?.Status == OrderStatus.InProgress)
                await _orderService.FailOrder(order, userPayment, JsonConvert.SerializeObject(ex.Message), cancellationToken);
            return StatusCode(500, "Internal server error");
        }
    }
    /// <summary>
    /// Same create, call, then complete-or-fail sequence as BuyInternet, applied to a bill payment.
    /// </summary>
    [HttpPost("bill")]
    public async Task<IActionResult> PayBill(PayBillRequestModel model, CancellationToken cancellationToken)
    {
        string userId = HttpContext.User.Identity.GetUserId();
        Order order = null;
        UserPayment userPayment = null;

        try
        {
            var random = new Random();
            int randomNumber = random.Next(1000000, 9999999);
            var data = new PayInaxBillInput
            {
                Mobile = model.Mobile,
                BillId = model.BillId,
                PayId = model.PayId,
                OrderId = randomNumber
            };
            (order, userPayment) =
                await _orderService.CreateOrder(userId, model.ProductId, model.Amount, JsonConvert.SerializeObject(data), cancellationToken);
            
            var response = await _inaxService.PayBill(data);
            

            if (response.IsSuccess())
            {
                await _orderService.CompleteOrder(order, JsonConvert.SerializeObject(response), cancellationToken);
            }
            else
            {
                await _orderService.FailOrder(order, userPayment, JsonConvert.SerializeObject(response), cancellationToken);
            }

            
            return Ok(response);
        }
        catch(Exception ex)
        {
            if (order?.Status == OrderStatus.InProgress)
                await _orderService.FailOrder(order, userPayment, JsonConvert.SerializeObject(ex.Message), cancellationToken);
            return StatusCode(500, "Internal server error");
        }
    }
    
    [HttpPost("directCharge")]
    public async Task<IActionResult> BuyDirectCharge(BuyDirectChargeRequestModel model, CancellationToken cancellationToken)
    {
        // Unlike the other direct endpoints, only the Inax call is guarded here, so an exception
        // from CreateOrder, CompleteOrder or FailOrder propagates to the pipeline instead of
        // becoming the fixed 500 text.
        var userId = HttpContext.User.Identity.GetUserId();
        var random = new Random();
        int randomNumber = random.Next(1000000, 9999999);

        // model.Amount is used both as the charge amount sent to Inax and as the order amount.
        var data = new BuyDirectChargeInput
        {
            Mobile = model.Mobile,
            Amount = model.Amount,
            ChargeType = model.ChargeType,
            OperatorName = model.OperatorName,
            OrderId = randomNumber
        };
        var (order, userPayment) =
            await _orderService.CreateOrder(userId, model.ProductId, model.Amount, JsonConvert.SerializeObject(data), cancellationToken);
            
        BuyDirectChargeResponse response;
        try
        {
            response = await _inaxService.BuyDirectCharge(data);
        }
        catch (Exception exception)
        {
            // The order is failed with the exception message before the exception is rethrown, so
            // the order does not stay in progress even though the request ends in an error.
            await _orderService.FailOrder(order, userPayment, JsonConvert.SerializeObject(exception.Message), cancellationToken);
            throw;
        }
        
        if (response.IsSuccess())
        {
            await _orderService.CompleteOrder(order, JsonConvert.SerializeObject(response), cancellationToken);
        }
        else
        {
            await _orderService.FailOrder(order, userPayment, JsonConvert.SerializeObject(response), cancellationToken);
        } 
                    
        return Ok(response);
        
       
    }

    /// <summary>
    /// No Inax call happens here; the purchase is only stored as request JSON with the gateway
    /// order, and it is carried out later in VerifyOrderPayment through
    /// ProcessInaxOrderAfterGateway.
    /// </summary>
    [HttpPost("internet/gateway")]
    public async Task<IActionResult> BuyInternetWithGateway(BuyInternetRequestModelGateway model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var random = new Random();
        int randomNumber = random.Next(1000000, 9999999);

        var data = new BuyInternetInput
        {
            Id = model.InaxProductId,
            InternetType = model.InternetType,
            Mobile = model.Mobile,
            OperatorName = model.OperatorName,
            SimType = model.SimType,
            OrderId = randomNumber
        };

        // Passing Request.Scheme makes Url.Action produce an absolute URL to VerifyOrderPayment,
        // which the gateway can send the browser back to.
        var redirectUrl= Url.Action("VerifyOrderPayment", "Inax", null, Request.Scheme)!;


        var inputRequest = JsonConvert.SerializeObject(data);
 
        // Amount and PayAmount are passed separately to the gateway order service.
        var result =
            await _orderServiceWithGateway.CreateOrderWithGateWay(userId, model.ProductId, model.Amount, model.PayAmount,redirectUrl, inputRequest, cancellationToken);

        if (result.IsSuccess)
        {
            return Ok(result.RedirectUrl);
        }

        // A failed gateway setup still returns 200, with an empty string, so clients must treat an
        // empty body as failure.
        return Ok("");

    }
    /// <summary>
    /// Gateway counterpart of PayBill; it builds the same bill input and the same callback URL as
    /// BuyInternetWithGateway.
    /// </summary>
    [HttpPost("bill/gateway")]
    public async Task<IActionResult> PayBillWithGateway(PayBillRequestModelGateway model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var random = new Random();
        int randomNumber = random.Next(1000000, 9999999);

        var data = new PayInaxBillInput
        {
            Mobile = model.Mobile,
            BillId = model.BillId,
            PayId = model.PayId,
            OrderId = randomNumber
        };

        var inputRequest = JsonConvert.SerializeObject(data);

        
        var result =
            await _orderServiceWithGateway.CreateOrderWithGateWay(userId, model.ProductId, model.Amount, model.PayAmount, Url.Action("VerifyOrderPayment", "Inax", null, Request.Scheme)!, inputRequest, cancellationToken);

        if (result.IsSuccess)
        {
            return Ok(result.RedirectUrl);
        }

        return Ok("");

    }
    
    /// <summary>
    /// Gateway counterpart of BuyDirectCharge; the charge amount again goes into both the Inax
    /// input and the order amount.
    /// </summary>
    [HttpPost("directCharge/gateway")]
    public async Task<IActionResult> BuyDirectChargeWithGateway(BuyDirectChargeRequestModelGateway model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var random = new Random();
        int randomNumber = random.Next(1000000, 9999999);

        var data = new BuyDirectChargeInput
        {
            Mobile = model.Mobile,
            Amount = model.Amount,
            ChargeType = model.ChargeType,
            OperatorName = model.OperatorName,
            OrderId = randomNumber
        };
        
        var inputRequest = JsonConvert.SerializeObject(data);

        
        var result =
            await _orderServiceWithGateway.CreateOrderWithGateWay(userId, model.ProductId, model.Amount,model.PayAmount, Url.Action("VerifyOrderPayment","Inax", null, Request.Scheme)!, inputRequest, cancellationToken);

        if (result.IsSuccess)
        {
            return Ok(result.RedirectUrl);
        }

        return Ok("");
    }

    /// <summary>
    /// Anonymous, reachable by GET and POST so either form of return from the gateway lands here,
    /// and hidden from API documentation.
    /// </summary>
    [HttpGet, HttpPost, AllowAnonymous,ApiExplorerSettings(IgnoreApi = true)]
    public async Task<IActionResult> VerifyOrderPayment(CancellationToken cancellationToken)
    {
        try
        {
           
        
        // FetchAsync reads the payment belonging to the current callback request; its status
        // selects the verify, already-processed or fail branch.
        var result = await _onlinePayment.FetchAsync(cancellationToken);
        // Check if the payment is successful and verify it
        if (result.Status == PaymentFetchResultStatus.ReadyForVerifying)
        {
            var verifyResult = await _onlinePayment.VerifyAsync(result, cancellationToken);
            // Both IsSucceed and a Succeed status are required; anything else falls out of the
            // branches to the fail redirect at the end.
            if (verifyResult.IsSucceed && verifyResult.Status == PaymentVerifyResultStatus.Succeed)
            {
                // The order is matched by tracking number, transaction code and verified amount; a
                // false isVerified also ends at the fail redirect.
                var (isVerified, order) =
                        await _orderServiceWithGateway.VerifyOrderPayment(verifyResult.TrackingNumber, verifyResult.TransactionCode, verifyResult.Amount.Value, cancellationToken);
                //success user payment gateway
                if (isVerified)
                {
                    var userBalanceAmount = await _walletService.GetWalletUserBalanceAsync(order.UserId);
                    // For example, with an order Price of 50000 and a wallet balance of 30000, the
                    // user is sent to the fail page and the order is not processed.
                    if (userBalanceAmount < order.Price)
                    {
                        return Redirect(_failPageRedirectAddress);
                    }
                    // Processing runs before any notification, so the user is notified only if it
                    // returns without throwing.
                    await _orderServiceWithGateway.ProcessInaxOrderAfterGateway(order,cancellationToken);
                    var bodyText = Translate.success_payment_body;
                    var titleText = Translate.success_payment_title;

                    // The same title and body are sent as a push message and stored as a
                    // notification.
                    await _pushNotificationService.SendNotificationToUserAsync(order.UserId, titleText, bodyText);
                    await _notificationService.CreateNotificationAsync(order.UserId, titleText, bodyText);
                    return Redirect(_successPageRedirectAddress);
                }
            }
        }else if (result.Status == PaymentFetchResultStatus.AlreadyProcessed)
        {
            // Handle case where the payment has already been verified
            var (alreadyVerified, order)=  await _orderServiceWithGateway.GetVerifiedOrderPayment(result.TrackingNumber,result.Amount.Value);
                            
                        
            // A payment already processed earlier only repeats the success notifications and
            // redirect; the order is not processed a second time.
            if (alreadyVerified)
            {
                var bodyText = Translate.success_payment_body;
                var titleText = Translate.success_payment_title;
                                
                await _pushNotificationService.SendNotificationToUserAsync(order.UserId, titleText, bodyText);
                await _notificationService.CreateNotificationAsync(order.UserId,titleText, bodyText);
                                
                                
                return Redirect(_successPageRedirectAddress);
            }
        }
        else
        {
            // Any other fetch status, such as a failed or canceled payment, goes straight to the
            // fail page.
            return Redirect(_failPageRedirectAddress);
        }
        
        }
        catch (Exception exception)
        {
            // Any exception in the callback is recorded as a stored notification for user id 2959,
            // with the exception message as its title, and then falls through to the fail
            // redirect.
            var bodyMessage = "خطا در قسمت برگشت از بانک - VerifyOrderPayment";
            var titleMessage = exception.Message;
            await _notificationService.CreateNotificationAsync(2959,titleMessage,bodyMessage); 
        }
        // Common exit for every path that did not return earlier, including failed verification
        // and caught exceptions.
        return Redirect(_failPageRedirectAddress);
    }

}
