/*
 * Creates product orders, paid either from the user's wallet balance or through an online gateway,
 * and settles them later. In the wallet flow, CreateOrder stores an in-progress order and a paid
 * wallet UserPayment, then the caller finishes with CompleteOrder or FailOrder. In the gateway
 * flow, CreateOrderWithGateWay stores the order and an unpaid online UserPayment and returns a
 * gateway redirect. After the gateway calls back, VerifyOrderPayment loads the in-progress order
 * with its Product, and ProcessInaxOrderAfterGateway sends its stored request to the Inax service
 * and completes or fails it. Success and failure page addresses are read once from configuration.
 */
using Common;
using Common.Exceptions;
using Symero.Apart.Domain.Order;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Product;
using Symero.Apart.Presentation.EndUser.Services.Wallet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Symero.Apart.Services.Inax;
using Symero.Apart.Services.InternalPayment;
using Symero.Apart.Services.PaymentGateway;

namespace Symero.Apart.Services.Order;

public class OrderService : IOrderServiceWithGateway, IOrderService, IScopedDependency
{

    private readonly IRepository<Domain.Order.Order> _orderRepository;
    private readonly IInaxService _inaxService;

    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<Entities.User> _userRepository;
    private readonly IRepository<Domain.Product.Product> _productRepository;
    private readonly IWalletService _walletService;
    private readonly IPaymentGateway _paymentGatewayService;
    private readonly IInternalPaymentService _internalPaymentService;
    /// <summary>
    /// Read once from SiteSettings.ParbadSettings in the constructor and never changed afterwards.
    /// </summary>
    private readonly string _failPageRedirectAddress;
    private readonly string _successPageRedirectAddress;
    public OrderService(
        IRepository<Domain.Order.Order> orderRepository,
        IRepository<UserPayment> userPaymentRepository,
        IRepository<Entities.User> userRepository, IConfiguration configuration, IRepository<Domain.Product.Product> productRepository, IWalletService walletService, IPaymentGateway paymentGatewayService, IInternalPaymentService internalPaymentService, IInaxService inaxService)
    {
        // Get returns null when the SiteSettings section is missing, so the next line would then
        // throw and the service could not be constructed.
        var siteSettings = configuration.GetSection(nameof(SiteSettings)).Get<SiteSettings>();
        _failPageRedirectAddress = siteSettings.ParbadSettings.FailPageRedirectAddress;
        _successPageRedirectAddress = siteSettings.ParbadSettings.SuccessPageRedirectAddress;
        
        _orderRepository = orderRepository;
        _userPaymentRepository = userPaymentRepository;
        _userRepository = userRepository;
        _productRepository = productRepository;
        _walletService = walletService;
        _paymentGatewayService = paymentGatewayService;
        _internalPaymentService = internalPaymentService;
        _inaxService = inaxService;
    }

    /// <summary>
    /// Appends the reason as given, so "timeout" yields the fail address followed by
    /// "?reason=timeout". A null or empty reason returns the bare fail address.
    /// </summary>
    public string GetFailedUrl(string reason = "")
    { 
        var reasonUrl = _failPageRedirectAddress;
        if (!string.IsNullOrEmpty(reason))
        {
            reasonUrl += "?reason=" + reason;
        }
        return reasonUrl;
    }
    public string GetSuccessfulUrl()
    {
        return _successPageRedirectAddress;
    }
    /// <summary>
    /// Wallet purchase: it reads the balance but calls nothing that changes it. It returns both
    /// entities so the caller can later pass them to CompleteOrder or FailOrder.
    /// </summary>
    public async Task<(Domain.Order.Order, UserPayment)> CreateOrder(string userId, Guid productId, decimal amount,
       string RequestJson, CancellationToken cancellationToken)
    {
        // The id must parse as an int because the wallet service takes an int; input like "abc" is
        // rejected before any lookup.
        if (!int.TryParse(userId, out var userIdInt))
        {
            throw new BadRequestException("شناسه کاربر معتبر نیست.");
        }
        // The balance check runs before the user lookup. For example, a balance of 50000 against
        // an amount of 60000 throws before the database is touched.
        var walletUserAmount = await _walletService.GetWalletUserBalanceAsync(userIdInt);
        if (walletUserAmount < amount)
        {
            throw new BadRequestException("موجود کافی نیست.");
        }

        // The lookup compares the stored Id's text with the raw string. "007" parses to 7 for the
        // wallet check but matches no user here, so it throws.
        var user = await _userRepository.Table.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);
        if (user == null)
        {
            throw new BadRequestException("کاربر وجود ندارد.");
        }

        var product = await _productRepository.Table.FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);
        if (product == null)
        {
            throw new BadRequestException("محصول وجود ندارد.");
        }
        // Only navigation properties link the order to its user and product here, unlike the
        // gateway flow, which also sets UserId and ProductId.
        var order = new Domain.Order.Order()
        {
           
            Price = amount,
            Product = product,
            RequestJson = RequestJson,
            Status = OrderStatus.InProgress,
            User = user,
        };

        // The wallet payment is marked paid at creation. If the order later fails, FailOrder
        // soft-deletes this record.
        var userPayment = new UserPayment()
        {

            Amount = amount,
            BuildingChargeInfo = null,
            IsPaid = true,
            PayBy = PayBy.Automatic,
            UserPaymentSource = UserPaymentSource.Android,
            User = user,
            UserPaymentType = Domain.Payments.UserPaymentType.Wallet,

            Order = order,


        };

        // The order is added before the payment that references it, and the returned entities
        // replace the locals that are returned.
        order = await _orderRepository.AddAsync(order, cancellationToken);
        userPayment = await _userPaymentRepository.AddAsync(userPayment, cancellationToken);
        return (order, userPayment);
    }
    /// <summary>
    /// The order is priced at amount, while the payment record and gateway transaction use
    /// payAmount, so the two can differ. No wallet balance check is made in this flow.
    /// </summary>
    public async Task<OrderServiceModel.CreateOrderGatewayOutput> CreateOrderWithGateWay(string userId, Guid productId, decimal amount, decimal payAmount, string GatewayCallbackUrl,
        string RequestJson, CancellationToken cancellationToken)
    {
        if (!int.TryParse(userId, out var userIdInt))
        {
            throw new BadRequestException("شناسه کاربر معتبر نیست.");
        }

        var user = await _userRepository.Table.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);
        if (user == null)
        {
            throw new BadRequestException("کاربر وجود ندارد.");
        }

        var product = await _productRepository.Table.FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);
        if (product == null)
        {
            throw new BadRequestException("محصول وجود ندارد.");
        }

        var order = new Domain.Order.Order()
        {
            Price = amount,
            Product = product,
            RequestJson = RequestJson,
            Status = OrderStatus.InProgress,
            User = user,
            UserId = user.Id, 
            ProductId = product.Id
        };

        // Unpaid online payment; it stays IsPaid false in all shown code, and completion adds a
        // separate record instead.
        var userPayment = new UserPayment()
        {
            Amount = payAmount,
            IsPaid = false,
            PayBy = PayBy.Automatic,
            UserPaymentSource = UserPaymentSource.Android,
            User = user,
            UserPaymentType = Domain.Payments.UserPaymentType.ZarinPalOnline,
            Order = order,

            UserId = user.Id,
            OrderId = order.Id

        };

        order = await _orderRepository.AddAsync(order, cancellationToken);
        userPayment = await _userPaymentRepository.AddAsync(userPayment, cancellationToken);

        // Uses the payment's Id after it is added, which ties the gateway transaction to this
        // UserPayment.
        var gatewayInput = new CreateTransactionInput()
        {
            Amount = payAmount,
            CallbackUrl = GatewayCallbackUrl,
            UserId = userId,
            UserPaymentId = userPayment.Id
        };
        var gatewayOutput = await _paymentGatewayService.CreateTransaction(gatewayInput, cancellationToken);

        // Only the gateway's flag and URL are returned. The order and payment stay in progress and
        // unpaid whatever the gateway answered.
        return new OrderServiceModel.CreateOrderGatewayOutput()
        {
            IsSuccess = gatewayOutput.IsSuccess,
            RedirectUrl = gatewayOutput.RedirectUrl
        };
    }
    /// <summary>
    /// Needs order.Product loaded, as VerifyOrderPayment does with Include, or the switch
    /// dereferences null. Product types other than the three cases do nothing, so the order stays
    /// InProgress.
    /// </summary>
    public async Task ProcessInaxOrderAfterGateway(Domain.Order.Order order, CancellationToken cancellationToken)
    {
        switch (order.Product.Type)
        {
            case ProductType.PayBill:
                // The saved request JSON is rebuilt as the product-specific input, and its OrderId
                // is overwritten with the order's DisplayId.
                var createPayBillRequest = JsonConvert.DeserializeObject<PayInaxBillInput>(order.RequestJson);
                createPayBillRequest.OrderId = order.DisplayId;
                var payBillResponse = await _inaxService.PayBill(createPayBillRequest);
                if (payBillResponse.IsSuccess())
                {
                    // The full Inax response is serialized into ResponseJson on both success and
                    // failure.
                    await CompleteGatewayOrder(order, JsonConvert.SerializeObject(payBillResponse), cancellationToken);
                }
                else
                {
                    await FailGatewayOrder(order, JsonConvert.SerializeObject(payBillResponse), cancellationToken);
                }
                break;
            case ProductType.BuyInterneCharge:
                var buyInternetInput = JsonConvert.DeserializeObject<BuyInternetInput>(order.RequestJson);
                buyInternetInput.OrderId = order.DisplayId;
                var buyInternetResponse = await _inaxService.BuyInternet(buyInternetInput);
                if (buyInternetResponse.IsSuccess())
                {
                    await CompleteGatewayOrder(order, JsonConvert.SerializeObject(buyInternetResponse), cancellationToken);
                }
                else
                {
                    await FailGatewayOrder(order, JsonConvert.SerializeObject(buyInternetResponse), cancellationToken);
                }
                break;
            case ProductType.BuyDirectCharge:
                var buyDirectChargeInput = JsonConvert.DeserializeObject<BuyDirectChargeInput>(order.RequestJson);
                buyDirectChargeInput.OrderId = order.DisplayId;
                var buyDirectChargeResponse = await _inaxService.BuyDirectCharge(buyDirectChargeInput);
                if (buyDirectChargeResponse.IsSuccess())
                {
                    await CompleteGatewayOrder(order, JsonConvert.SerializeObject(buyDirectChargeResponse), cancellationToken);
                }
                else
                {
                    await FailGatewayOrder(order, JsonConvert.SerializeObject(buyDirectChargeResponse), cancellationToken);
                }
                break;
        }
    }
    /// <summary>
    /// Returns (false, null) when verification fails or when no InProgress order matches the
    /// payment's OrderId. A second call after completion therefore returns false, because the order
    /// is by then Completed.
    /// </summary>
    public async Task<(bool, Domain.Order.Order)> VerifyOrderPayment(long trackingNumber, string transactionCode, decimal verifiedPrice, CancellationToken cancellationToken)
    {


        var verifyResponse = await _internalPaymentService.VerifyPaymentWithResponseAsync(trackingNumber,
            transactionCode, verifiedPrice, cancellationToken);

        var isVerified = verifyResponse.IsVerified;
        var userPayment = verifyResponse.UserPayment;
        if (!isVerified)
        {
            return (false, null);
        }
        // The cancellation token is not passed to this query.
        var order = await _orderRepository.Table.Where(p => p.Id == userPayment.OrderId && p.Status == OrderStatus.InProgress)
            .Include(p => p.Product).FirstOrDefaultAsync();
        if (order == null)
        {
            return (false, null);
        }
        return (true, order);
    }
    /// <summary>
    /// Mirrors VerifyOrderPayment but only reads the already-verified payment and accepts only
    /// Completed orders, so an order still in progress yields (false, null).
    /// </summary>
    public async Task<(bool, Domain.Order.Order)> GetVerifiedOrderPayment(long trackingNumber, decimal verifiedPrice)
    {


        var result = await _internalPaymentService.GetVerifiedPaymentAsync(trackingNumber,
            verifiedPrice);

        var isVerified = result.IsVerified;
        var userPayment = result.UserPayment;
        if (!isVerified)
        {
            return (false, null);
        }
        var order = await _orderRepository.Table.Where(p => p.Id == userPayment.OrderId && p.Status == OrderStatus.Completed)
            .Include(p => p.Product).FirstOrDefaultAsync();
        if (order == null)
        {
            return (false, null);
        }
        return (true, order);
    }
    /// <summary>
    /// Changes only the order. The wallet payment created alongside it is already marked paid.
    /// </summary>
    public async Task CompleteOrder(Domain.Order.Order order, string ResponseJson, CancellationToken cancellationToken)
    {
        order.ResponseJson = ResponseJson;
        order.Status = OrderStatus.Completed;
        await _orderRepository.UpdateAsync(order, cancellationToken);
    }
    /// <summary>
    /// Adds a second, paid Wallet-type payment for order.Price, alongside the gateway payment
    /// created for payAmount. FirstAsync throws if the order's user no longer exists.
    /// </summary>
    public async Task CompleteGatewayOrder(Domain.Order.Order order, string ResponseJson, CancellationToken cancellationToken)
    { 
        var user =  await _userRepository.Table.FirstAsync(p => p.Id == order.UserId, cancellationToken);
        var userPayment = new UserPayment()
        {

            Amount = order.Price,
            IsPaid = true,
            PayBy = PayBy.Automatic,
            UserPaymentSource = UserPaymentSource.Android,
            User = user,
            UserPaymentType = Domain.Payments.UserPaymentType.Wallet,
            PaymentAtUtc = DateTime.UtcNow,
            Order = order,

        };

        // The payment is added before the order is marked Completed, so a failure between the two
        // leaves a paid record on an InProgress order.
        await _userPaymentRepository.AddAsync(userPayment, cancellationToken);
        order.ResponseJson = ResponseJson;
        order.Status = OrderStatus.Completed;
        await _orderRepository.UpdateAsync(order, cancellationToken);
    }
    /// <summary>
    /// Leaves the gateway UserPayment untouched, since there is no wallet record to undo.
    /// </summary>
    public async Task FailGatewayOrder(Domain.Order.Order order, string ResponseJson, CancellationToken cancellationToken)
    {
       
        order.ResponseJson = ResponseJson;
        order.Status = OrderStatus.Failed;
        await _orderRepository.UpdateAsync(order, cancellationToken);
    }
    /// <summary>
    /// Undoes the wallet flow: the paid wallet payment is soft-deleted and saved before the order
    /// is marked Failed.
    /// </summary>
    public async Task FailOrder(Domain.Order.Order order, UserPayment userPayment, string ResponseJson, CancellationToken cancellationToken)
    {
        order.ResponseJson = ResponseJson;
        order.Status = OrderStatus.Failed;
        userPayment.IsDeleted = true;
        userPayment.DeletedAtUtc = DateTime.UtcNow;
        await _userPaymentRepository.UpdateAsync(userPayment, cancellationToken);
        await _orderRepository.UpdateAsync(order, cancellationToken);
    }
}
