/*
 * Serves versioned HTTP endpoints for listing packages, listing the caller's package purchases for
 * one building with their payment state, and creating a new purchase. Each action resolves the
 * calling user by comparing the identity's id string with User.Id, and FirstAsync throws when no
 * row matches. Creation validates the building, package and unit count, refuses a second active
 * record for the same user and building, then stores a PackageManager and a linked unpaid
 * UserPayment. Finally it texts the user a short payment link built from the payment's DisplayId.
 */
using Asp.Versioning;
using Autofac;
using Common;
using Common.Exceptions;
using Data;
using Entities;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Services;
using Symero.Apart.Services.PaymentGateway;
using Symero.Apart.Services.ShortLink;
using Symero.Apart.Services.Services.ShortMessageService;
using Symero.Apart.Domain.Package;
using Symero.Apart.Presentation.Models.Unit;
using Symero.Apart.Domain.Building;
using Symero.Apart.Presentation.Models.Package;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class PackageController : BaseController
{
    private readonly TimeZoneInfo _iranTimeZone;

    private readonly UserManager<User> _userManager;
    private readonly IRepository<Symero.Apart.Domain.Package.Packages> _packageRepository;
    private readonly IRepository<Symero.Apart.Domain.Package.PackageManager> _packageManagerRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Unit> _unitRepository;
    private readonly ISmsSender _smsSender;
    private readonly IShortLinkService _shortLinkService;
    private readonly IPaymentGateway _paymentGatewayService;

    public PackageController(UserManager<User> userManager,
        IRepository<Symero.Apart.Domain.Package.Packages> packageRepository,
        IRepository<Symero.Apart.Domain.Package.PackageManager> packageManagerRepository,
        IRepository<Building> buildingRepository,
        IRepository<User> userRepository,
        IRepository<UserPayment> userPaymentRepository,
        IShortLinkService shortLinkService,
        ISmsSender smsSender,
        IPaymentGateway paymentGatewayService,
        IRepository<Unit> unitRepository
    )
    {
        _userManager = userManager;
        _userRepository = userRepository;
        _unitRepository = unitRepository;
        _userPaymentRepository = userPaymentRepository;
        _packageRepository = packageRepository;
        _packageManagerRepository = packageManagerRepository;
        _buildingRepository = buildingRepository;
        _smsSender = smsSender;
        _shortLinkService = shortLinkService;
        _paymentGatewayService = paymentGatewayService;
        // FindSystemTimeZoneById throws TimeZoneNotFoundException when the host has no
        // "Asia/Tehran" zone, so the controller then cannot be constructed.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");

    }

    [HttpGet]
    public async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // Every package is returned with no filtering by user, building or state.
        var items = await _packageRepository.Table.ToListAsync(cancellationToken);


        List<Packages> result = new List<Packages>();
        foreach (var item in items)
        {
            result.Add(item);
        }

        return Ok(result);
    }

    [HttpGet("Manager/{buildingId}")]
    public virtual async Task<ActionResult> GetManagerAsync([FromRoute] Guid buildingId,
        CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // This is an inner join, so a PackageManager without a UserPayment is left out. One with
        // several payments appears once per payment. Ownership is checked through the payment's
        // UserId, not the PackageManager's.
        var list = await _packageManagerRepository.Table
            .Join(
                _userPaymentRepository.Table,
                pm => pm.Id,
                up => up.PackageManagerId,
                (pm, up) => new { pm, up }
            )
            .Where(p => p.up.UserId == user.Id && p.pm.BuildingId == buildingId)
            .Select(j => new PackageManagerListRequestModel
            {
                Name = j.pm.Package.Name,
                Price = j.pm.Package.Price,
                PeriodOfTime = j.pm.Package.PeriodOfTime,
                UnitCount = j.pm.UnitCount,
                ExpiredOfTimeAtUtc = j.pm.ExpiredOfTimeAtUtc,
                ExpiredOfTimeAtPersian = j.pm.ExpiredOfTimeAtPersian,
                CreatedAtUtc = j.pm.CreatedAtUtc,
                IsActive = j.pm.IsActive,
                IsPackageActive = j.pm.IsPackageActive,
                IsPaid = j.up.IsPaid,
                PaymentatUtc = j.up.PaymentAtUtc,
                PaymentId = j.up.Id,
                DirectLink = _shortLinkService.getShortLinkFromUserPayment(j.up.DisplayId)
            })

        .ToListAsync(cancellationToken);


        return Ok(list);
    }


    [HttpPost("Manager")]
    public virtual async Task<ActionResult> CreateManagerAsync([FromBody] PackageManagerCreateApiRequestModel model,
     CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        var building = await _buildingRepository.Table.FirstOrDefaultAsync(p => p.Id == model.BuildingId);

        if (building == null)
        {
            throw new BadRequestException(Domain.Translation.Translate.invalid_building_id);
        }

        var package = await _packageRepository.Table.FirstOrDefaultAsync(p => p.Id == model.PackageId);

        if (package == null)
        {
            throw new BadRequestException(Domain.Translation.Translate.invalid_package_id);
        }

        // A zero or negative unit count is answered with a 400 and a Persian message, not the
        // exception used above.
        if (model.UnitCount <= 0)
        {
            return BadRequest("تعداد واحد نامعتبر است");
        }

       
        // Only a record that has IsActive true and IsPackageActive 0 blocks creation. Records for
        // other buildings, or with any other IsPackageActive value, do not.
        var activePackageManager = await _packageManagerRepository.Table
            .Where(p => p.UserId == user.Id && p.BuildingId == building.Id)
            .Where(p => p.IsActive == true && p.IsPackageActive == 0)
            .FirstOrDefaultAsync();

        if (activePackageManager != null)
        {
            return BadRequest("امکان ثبت پکیج جدید نمی باشد ، پکیج فعال دارید");

        }

       // Expiry is counted from creation, not from payment. With PeriodOfTime 6, a record created
       // on 31 August expires on the last day of February, because AddMonths clamps the day.
       var newPackageManager = await _packageManagerRepository.AddAsync(new Symero.Apart.Domain.Package.PackageManager
        {
            UserId = user.Id,
            BuildingId = model.BuildingId,
            PackageId = model.PackageId,
            UnitCount =model.UnitCount,
            IsActive = true,
            IsPackageActive = 0,
            ExpiredOfTimeAtUtc = DateTime.UtcNow.AddMonths(package.PeriodOfTime),

        }, cancellationToken);


        // The total is price times units, for example 150000 × 4 = 600000. It is computed as a
        // float and then cast to decimal for storage.
        float amount = package.Price * model.UnitCount;
        // The payment starts unpaid, marked Cash with source CreatePackage. PackageManagerId is
        // the only link back to the new PackageManager record.
        var newUserPayment = await _userPaymentRepository.AddAsync(new Symero.Apart.Domain.Payments.UserPayment
        {
            IsPaid = false,
            User = user,
            Amount = (decimal)amount,
            building = building,
            UserPaymentSource = UserPaymentSource.CreatePackage,
            PayBy = PayBy.Cash,
            PackageManagerId = newPackageManager.Id
        });


        // This uses the same helper as GetManagerAsync, so the SMS link, this response and the
        // manager list all carry the same link.
        string link = _shortLinkService.getShortLinkFromUserPayment(newUserPayment.DisplayId);
        // The (int) cast drops any fraction from the amount, so 1234.5 is shown as 1234.
        var msg = $"یک صورتحساب جدید به مبلغ {(int)amount} برای خریداری پکیج برای شما ثبت شده است برای پرداخت بر روی لینک زیر کلیک کنید\n{link}";

        // The message goes out only after both records have been added, and it carries the
        // building id taken from the new payment.
        await _smsSender.SendAsync(user.Id,
            "createPackage",
            user.UserName,
            msg,
            newUserPayment.building.Id.ToString()
        );

        // Returning the link and payment id lets the client open the payment page without relying
        // on the SMS.
        var result = new
        {
            DirectLink = link,
            UserPaymentId = newUserPayment.Id
        };

        return Ok(result);
    }

}
