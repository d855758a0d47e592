/*
 * Exposes the SMS plans (products of type Sms), the SMS purchases recorded per building, and the
 * flow for buying a plan. A purchase first checks that the user, building and product exist, then
 * adds an unpaid SmsPurchase and a UserPayment that points to it. It then asks the short-link
 * service for a payment link and sends that link to the buyer both by SMS and as a notification.
 * Timestamps for a purchase come from one Tehran-local time taken at the start of the request.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Product;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.Models;
using Symero.Apart.Presentation.Models.Payment;
using Symero.Apart.Presentation.Models.Sms;
using Symero.Apart.Services.Order;
using Symero.Apart.Services.ShortLink;
using Symero.Apart.Services.Services.ShortMessageService;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class SmsController : WebFramework.Api.BaseController
{
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<SmsPurchase> _smsPurchaseRepository;
    private readonly IRepository<Entities.User> _userRepository;
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly ISmsSender _smsSender;
    private readonly IShortLinkService _shortLinkService;
    private readonly IRepository<Building> _buildingRepository;
    private readonly INotificationService _notificationService;
    private readonly IOrderServiceWithGateway _orderServiceWithGateway;


    public SmsController(IRepository<Entities.User> userRepository,
        IRepository<Product> productRepository,
        IRepository<SmsPurchase> smsPurchaseRepository,
        IRepository<Building> buildingRepository,
        IRepository<UserPayment> userPaymentRepository, 
        IShortLinkService shortLinkService, 
        ISmsSender smsSender,
        INotificationService notificationService,
        IOrderServiceWithGateway orderServiceWithGateway)
    {
        _userPaymentRepository = userPaymentRepository;
        _smsSender = smsSender;
        _shortLinkService = shortLinkService;
        _productRepository = productRepository;
        _smsPurchaseRepository = smsPurchaseRepository;
        _userRepository = userRepository;
        // Resolved once per controller instance from the "Asia/Tehran" time zone id;
        // FindSystemTimeZoneById throws TimeZoneNotFoundException if the host has no zone with
        // that id.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        _buildingRepository = buildingRepository;
        _notificationService = notificationService;
        _orderServiceWithGateway = orderServiceWithGateway;
    }

    /// <summary>
    /// Lists products of type Sms; an empty result is reported as a BadRequestException rather than
    /// as an empty 200.
    /// </summary>
    [HttpGet("SmsPlan")]
    public async Task<IActionResult> GetAllSmsPlans(CancellationToken cancellationToken)
    {
        var plans =
            await _productRepository.Table.Where(pr => pr.Type == ProductType.Sms).ToListAsync(cancellationToken);
        if (plans == null || plans.Count == 0)
        {
            throw new BadRequestException(Translate.alert_no_plans);
        }

        return Ok(plans);
    }

    [HttpGet("SmsPlan/{id}")]
    public async Task<IActionResult> GetSmsPlanById([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        // Unlike the list endpoint, this lookup does not filter on ProductType.Sms, so any product
        // id resolves.
        var plan =
            await _productRepository.Table.FirstOrDefaultAsync(pr =>
                pr.Id == id, cancellationToken);
        if (plan == null)
        {
            throw new BadRequestException(Translate.invalid_plan_id);
        }

        return Ok(plan);
    }

    /// <summary>
    /// Returns the first purchase the query yields for the building. When the building has no
    /// purchase, the BadRequestException is thrown and is not handled by the DbUpdateException
    /// catch below.
    /// </summary>
    [HttpGet("SmsPlan/Building/{id}")]
    public async Task<IActionResult> GetSmsPlanByBuildingId([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        try
        {
            var smsPurchase =
                await _smsPurchaseRepository.Table.FirstOrDefaultAsync(pr =>
                    pr.BuildingId == id, cancellationToken);
            if (smsPurchase == null)
            {
                throw new BadRequestException(Translate.invalid_plan_id);
            }

            return Ok(smsPurchase);
        }
        catch (DbUpdateException e)
        {
            var errorMessage = e.InnerException?.Message;
            return BadRequest(errorMessage);
        }
    }


    [HttpGet("SmsPlan/Building/GetAll/{id}")]
    public async Task<IActionResult> GetAllSmsPlanByBuildingId([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        // All purchases of the building, deleted or not; a building with none gets a 200 with an
        // empty list.
        var smsPurchases =
            await _smsPurchaseRepository.Table.Where(pr =>
                pr.BuildingId == id).ToListAsync(cancellationToken);
        if (smsPurchases == null)
        {
            throw new BadRequestException(Translate.invalid_plan_id);
        }

        return Ok(smsPurchases);
    }

    /// <summary>
    /// Each call creates a new purchase and payment; nothing here checks for an existing unpaid
    /// purchase of the same plan.
    /// </summary>
    [HttpPost("SmsPlan")]
    public async Task<IActionResult> BuySmsPlan(SmsPurchaseModel smsPurchasModel,
        CancellationToken cancellationToken)
    {
        try
        {
            // Taken once so that the purchase and payment share the same creation time, and the
            // payment deadline is measured from it.
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id.ToString() == userId);
            if (user == null)
            {
                throw new BadRequestException(Translate.invalid_user_name);
            }

            var building =
                await _buildingRepository.TableNoTracking.FirstOrDefaultAsync(b => b.Id == smsPurchasModel.BuildingId);
            if (building == null)
            {
                throw new BadRequestException(Translate.invalid_building_id);
            }

            var product =
                await _productRepository.TableNoTracking.FirstOrDefaultAsync(p =>
                    p.Id == smsPurchasModel.ProductId);
            if (product == null)
            {
                throw new BadRequestException(Translate.invalid_product_id);
            }

            // The purchase starts with the plan's full Count as RemainsCount and copies its
            // Deadline.
            SmsPurchase model = new SmsPurchase()
            {
                BuildingId = smsPurchasModel.BuildingId,
                ProductId = product.Id,
                UserId = user.Id,
                RemainsCount = product.Count,
                Deadline = product.Deadline,
                CreatedAtUtc = iranTime,
                DeletedAtUtc = null,
                IsDeleted = false
            };
            // The purchase is added before the payment so that model.Id is read only after
            // AddAsync has run on it.
            await _smsPurchaseRepository.AddAsync(model, cancellationToken);
            // The payment is created unpaid for the product's price, is due product.Deadline
            // months after creation (a Deadline of 3 gives creation time plus three months), and
            // is the record whose DisplayId keys the short link.
            var userPayment = await _userPaymentRepository.AddAsync(new UserPayment()
            {
                SmsPurchaseId = model.Id,
                IsPaid = false,
                UserId = user.Id,
                Amount = product.Price,
                BuildingId = smsPurchasModel.BuildingId,
                UserPaymentSource = UserPaymentSource.SmsPurchase,
                PayBy = PayBy.Shetab,
                CreatedAtUtc = iranTime,
                DeadlineAtUtc = iranTime.AddMonths(product.Deadline)
            });

            // A null link becomes an empty string, so the SMS ends with an empty line and the
            // response body is empty rather than null.
            var link = _shortLinkService.getShortLinkFromUserPayment(userPayment.DisplayId) ??
                       string.Empty;

            // The price is cast to int for display, which drops any fractional part; the building
            // name and link are filled in.
            var message = $"یک صورتحساب جدید به مبلغ {(int)product.Price} با عنوان خرید بسته پیامکی برای شما در ساختمان {building.Name} ثبت شده است .\n{link}";
            // The SMS goes to the buyer's UserName with the "SmsPurchase" tag and the building id.
            // The notification that follows carries the same text, so both channels show identical
            // content.
            await _smsSender.SendAsync(user.Id, "SmsPurchase", user.UserName, message, building.Id.ToString());
            await _notificationService.CreateNotificationAsync(user.Id, "خرید بسته پیامکی", message,
                smsPurchasModel.BuildingId);
            
            // The client receives the payment link itself, or an empty string.
            return Ok(link);
        }
        catch (Exception e)
        {
            // Every failure, including the BadRequestExceptions thrown above for a missing user,
            // building or product, is wrapped in a new BadRequestException that carries the
            // original exception.
            throw new BadRequestException(e);
        }
    }
}
