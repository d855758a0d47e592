/*
 * Lets a signed-in user record an online payment against a unit once a gateway has verified it,
 * list their own payment records, and read debt totals for a unit or for the buildings they
 * manage. Every endpoint first loads the caller through the user id in the request identity, then
 * queries the unit, building, charge, extra-cost and payment repositories. PayAsync takes one of
 * three branches, chosen by which optional id the request carries. Each branch marks or creates a
 * paid record only after EnsureVerifiedByGatewayAsync finds a verified internal payment with the
 * same tracking number. The read endpoints use no-tracking queries and return entities or small
 * totals.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Parbad;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.Models.UserPayment;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class UserPaymentController : BaseController
{
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Domain.Building.Building> _buildingRepository;
    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<BuildingChargeInfo> _buildingChargeInfoRepository;
    private readonly IRepository<Symero.Apart.Domain.ExtraCost.ExtraCost> _extraCostRepository;
    private readonly IRepository<CustomBuildingUnitsChargeInfo> _customBuildingUnitsChargeInfoRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<Domain.InternalPayment> _internalPaymentRepository;
    public UserPaymentController( IRepository<User> userRepository, 
        IRepository<Domain.Building.Building> buildingRepository,
        IRepository<Unit> unitRepository,
        IRepository<BuildingChargeInfo> buildingChargeInfoRepository,
        IRepository<Symero.Apart.Domain.ExtraCost.ExtraCost> extraCostRepository,
        IRepository<CustomBuildingUnitsChargeInfo> customBuildingUnitsChargeInfoRepository,
        IRepository<UserPayment> userPaymentRepository,
        IRepository<Domain.InternalPayment> internalPaymentRepository)
    {
        _userRepository = userRepository;
        _buildingRepository = buildingRepository;
        _unitRepository = unitRepository;
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _extraCostRepository = extraCostRepository;
        _customBuildingUnitsChargeInfoRepository = customBuildingUnitsChargeInfoRepository;
        _userPaymentRepository = userPaymentRepository;
        _internalPaymentRepository = internalPaymentRepository;
        // The zone is resolved once per controller instance by its IANA id, and
        // FindSystemTimeZoneById throws when the host lacks that zone, so every request to this
        // controller fails there.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }
    
    
    [HttpPost("Pay")]
    public async Task<IActionResult> PayAsync(UserProfileRequestModel model,
        CancellationToken cancellationToken)
    {
        // The time is taken once, so whichever branch runs stamps the same instant.
        var utcTime = System.DateTime.UtcNow;

        // Convert the UTC time to Iran Standard Time
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, _iranTimeZone);
        
        var userId = HttpContext.User.Identity.GetUserId();
        // FirstAsync throws when no user row matches, so an identity without a user record ends in
        // an exception rather than a refusal message; the match compares the stored id's string
        // form with the identity's value.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // Building and Managers are eager-loaded because the manager check below reads them from
        // this entity; an unknown unit id yields null rather than an exception.
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .FirstOrDefaultAsync(p => p.Id == model.UnitId,cancellationToken: cancellationToken);
        
        if (unit is null)
        {
            throw new BadRequestException("کد2-شماره واحد معتبر نمی باشد");
        }
        
        // The unit's building must have at least one manager; with none, the request is refused
        // before any payment row is read or written.
        var manager = unit.Building.Managers.LastOrDefault();
        
        if(manager is null)
        {
            throw new BadRequestException("کد1-عملیات مجاز نمی باشد");   
        }
        // Branches: a BuildingChangeInfoId marks an existing charge payment, otherwise an
        // ExtraCostId marks an existing extra-cost payment, otherwise a
        // CustomBuildingUnitsChargeInfoId adds a new paid row; with none of the three set, nothing
        // is written and the call still returns Ok.
        if (model.BuildingChangeInfoId.HasValue)
        {
            // A row with this PaymentId and UnitId that is already paid blocks the request,
            // whoever paid it.
            var userPaymentPaid = await _userPaymentRepository.Table.Where(p=> p.Id == model.PaymentId).Where(p=> p.UnitId == model.UnitId).Where(p=> p.IsPaid == true).FirstOrDefaultAsync();
            if (userPaymentPaid is not null)
            {
                throw new BadRequestException("کد4-این شارژ قبلا پرداخت شده است");   
            }
            
            // Only the caller's own payment of this unit is recorded.
            var userPayment =
                await _userPaymentRepository.Table.Where(p => p.Id == model.PaymentId && p.UnitId == model.UnitId && p.UserId == user.Id).FirstOrDefaultAsync();
            // Null covers both a payment id that does not exist and one that belongs to another
            // user or unit, and both get the same refusal.
            if (userPayment is null)
            {
                throw new BadRequestException("کد1-عملیات مجاز نمی باشد");
            }
            // Verification runs before any field changes, so an unverified tracking number leaves
            // the record untouched; for example, tracking number 5001 verified only for another
            // payment id fails the UserPaymentId filter and throws.
            await EnsureVerifiedByGatewayAsync(p => p.UserPaymentId == userPayment.Id, model.TrackingNumber, cancellationToken);
            // These four fields turn the record into a paid online payment, and IsPaid is what the
            // duplicate guard and the Paid and Unpaid listings filter on.
            userPayment.UserPaymentType = UserPaymentType.Online;
            userPayment.TrackingNumber = model.TrackingNumber;
            userPayment.IsPaid = true;
            userPayment.PaymentAtUtc = iranTime;
            _userPaymentRepository.Update(userPayment);
        }
        else
        {
            // The extra cost is looked up on its own first, so an unknown id gets its own error
            // instead of the generic refusal.
            if (model.ExtraCostId.HasValue)
            {
                //extra cost
                var extraCost =
                    await _extraCostRepository.Table.Where(p => p.Id == model.ExtraCostId).FirstOrDefaultAsync(cancellationToken: cancellationToken);
                if (extraCost is null)
                {
                    throw new BadRequestException("کد5-شناسه هزینه معتبر نمی باشد");   
                }
                // This is the same duplicate guard as the charge branch, narrowed to rows tied to
                // this extra cost.
                var userPaymentPaid = await _userPaymentRepository.Table.Where(p=> p.Id == model.PaymentId).Where(p=> p.UnitId == model.UnitId).Where(p=> p.IsPaid == true).Where(p=> p.ExtraCostId == extraCost.Id).FirstOrDefaultAsync();
                if (userPaymentPaid is not null)
                {
                    throw new BadRequestException("کد6-این هزینه قبلا پرداخت شده است");   
                }
            
                // The payment id, unit, caller and extra cost must all match on one row before the
                // payment is marked as paid.
                var userPayment =
                    await _userPaymentRepository.Table.Where(p => p.Id == model.PaymentId && p.UnitId == model.UnitId && p.UserId == user.Id && p.ExtraCostId == extraCost.Id).FirstOrDefaultAsync();
                if (userPayment is null)
                {
                    throw new BadRequestException("کد1-عملیات مجاز نمی باشد");
                }
                await EnsureVerifiedByGatewayAsync(p => p.UserPaymentId == userPayment.Id, model.TrackingNumber, cancellationToken);
                userPayment.UserPaymentType = UserPaymentType.Online;
                userPayment.TrackingNumber = model.TrackingNumber;
                userPayment.IsPaid = true;
                userPayment.PaymentAtUtc = iranTime;
                await _userPaymentRepository.UpdateAsync(userPayment);
            }
            else if (model.CustomBuildingUnitsChargeInfoId.HasValue)
            {
                var customBuildingUnitsChargeInfo = await _customBuildingUnitsChargeInfoRepository.Table
                    .Where(p => p.Id == model.CustomBuildingUnitsChargeInfoId).FirstOrDefaultAsync(cancellationToken: cancellationToken);
                
                if (customBuildingUnitsChargeInfo is null)
                {
                    throw new BadRequestException("کد7-شناسه شارژ اختصاصی معتبر نمی باشد");   
                }
                
                // This guard has no unit or user filter: any paid row for this custom charge
                // blocks the request.
                var userPaymentPaid = await _userPaymentRepository.Table
                    .Where(p=> p.IsPaid == true)
                    .Where(p=> p.CustomBuildingUnitsChargeInfoId == customBuildingUnitsChargeInfo.Id)
                    .FirstOrDefaultAsync();
                if (userPaymentPaid is not null)
                {
                    throw new BadRequestException("کد8-این شارژ قبلا پرداخت شده است");   
                }
                // No payment row id exists yet, so verification reaches the internal payment
                // through its Payment navigation and matches on user, unit and custom charge.
                await EnsureVerifiedByGatewayAsync(p => p.Payment.UserId == user.Id && p.Payment.UnitId == model.UnitId &&
                        p.Payment.CustomBuildingUnitsChargeInfoId == customBuildingUnitsChargeInfo.Id, model.TrackingNumber, cancellationToken);
                // Unpaid rows for this unit and custom charge, from any user, are deleted and
                // replaced by the single paid row below; for example, two pending rows for two
                // residents of the unit are both removed before the new row is added.
                var otherUserPayment = await _userPaymentRepository.Table
                    .Where(p => p.UnitId == model.UnitId)
                    .Where(p=> p.IsPaid == false)
                    .Where(p=> p.CustomBuildingUnitsChargeInfoId == customBuildingUnitsChargeInfo.Id)
                    .ToListAsync();
                await _userPaymentRepository.DeleteRangeAsync(otherUserPayment);
                
                // The new row takes its amount from the custom charge, not from the request, and
                // links the unit, the building and the caller through navigation properties.
                await _userPaymentRepository.AddAsync(new UserPayment()
                {
                    Unit = unit,
                    building = unit.Building,
                    UserPaymentType = UserPaymentType.Online,
                    CustomBuildingUnitsChargeInfo = customBuildingUnitsChargeInfo,
                    TrackingNumber = model.TrackingNumber,
                    User = user,
                    Amount = customBuildingUnitsChargeInfo.Amount,
                    IsPaid = true
                }, cancellationToken);
                    
            }
            

        }
        
        
        // Every path that does not throw ends here with an empty 200, including a request that
        // matched no branch.
        return Ok();
    } 

    /// <summary>A payment is recorded only with a tracking number the gateway verified for it.</summary>
    private async Task EnsureVerifiedByGatewayAsync(System.Linq.Expressions.Expression<Func<Domain.InternalPayment, bool>> ofPayment, long trackingNumber, CancellationToken cancellationToken)
    {
        // The caller's predicate narrows internal payments to the one being settled, and AnyAsync
        // then requires a verified row with exactly this tracking number; a row with the same
        // number but IsVerified false does not count, so the call throws.
        if (!await _internalPaymentRepository.TableNoTracking.Where(ofPayment).AnyAsync(p => p.TrackingNumber == trackingNumber && p.IsVerified, cancellationToken))
        {
            throw new BadRequestException("کد1-عملیات مجاز نمی باشد");
        }
    }
    
    [HttpGet("Own/All")]
    public async Task<IActionResult> GetUserAllPayments(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // Returns every payment row whose UserId string equals the caller's id, with unit, extra
        // cost, building, charge and resident cost loaded for the response.
        var userPayments = await _userPaymentRepository.TableNoTracking.DefaultIfEmpty()
            .Include(p => p.Unit)
            .Include(p => p.ExtraCost)
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .Include(p => p.ResidentCostForUnit)
            .Where(p=> p.UserId.ToString() ==userId)
            .ToListAsync(cancellationToken: cancellationToken);
        
        return Ok(userPayments);
    }
    [HttpGet("Own/Paid")]
    public async Task<IActionResult> GetUserPaidPayments(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // This query has the same shape as the full list but keeps only paid rows.
        var userPayments = await _userPaymentRepository.TableNoTracking.DefaultIfEmpty()
            .Include(p => p.Unit)
            .Include(p => p.ExtraCost)
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .Include(p => p.ResidentCostForUnit)
            .Where(p=> p.UserId.ToString() ==userId && p.IsPaid)
            .ToListAsync(cancellationToken: cancellationToken);
        
        return Ok(userPayments);
    }
    [HttpGet("Own/Unpaid")]
    public async Task<IActionResult> GetUserUnpaidPayments(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // Unpaid rows also load the charge's CostTypeBuildingCharge and CostType chain, so each
        // debt's cost type appears in the response.
        var userPayments = await _userPaymentRepository.TableNoTracking.DefaultIfEmpty()
            .Include(p => p.Unit)
            .Include(p => p.ExtraCost)
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .ThenInclude(bci => bci.CostTypeBuildingCharge)
            .ThenInclude(ctbc => ctbc.CostType)
            .Include(p => p.ResidentCostForUnit)
            .Where(p=> p.UserId.ToString() ==userId && !p.IsPaid)
            .ToListAsync(cancellationToken: cancellationToken);
        
        return Ok(userPayments);
    }
    //get by id
    [HttpGet("Own/{id}")]
    public async Task<IActionResult> GetUserPaymentById([FromRoute]Guid id,CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // Filtering on both the id and the caller means an unknown id or another user's payment id
        // produces a null result, not an error.
        var userPayment = await _userPaymentRepository.TableNoTracking.DefaultIfEmpty()
            .Include(p => p.Unit)
            .Include(p => p.ExtraCost)
            .Include(p => p.BuildingChargeInfo)
            .ThenInclude(bci => bci.CostTypeBuildingCharge)
            .ThenInclude(ctbc => ctbc.CostType)
            .Include(p => p.ResidentCostForUnit)
            .Where(p=> p.UserId.ToString() ==userId && p.Id == id)
            .FirstOrDefaultAsync(cancellationToken: cancellationToken);
        
        return Ok(userPayment);
    }
    
    [HttpGet("Manager/UnitsWithTotalDebts")]
    public async Task<IActionResult> GetUnitsWithTotalDebtsAsync(CancellationToken cancellationToken)
    {
        //dashboard manager - managers total debts
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // These are the unpaid rows whose UserId is the caller and whose building charge belongs
        // to a building the caller manages.
        var unpaidManagedPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.BuildingChargeInfo)
            .ThenInclude(bci => bci.Building)
            .ThenInclude(b => b.Units)
            .Include(p => p.BuildingChargeInfo)
            .ThenInclude(bci => bci.Building)
            .ThenInclude(b => b.Managers)
            .Where(p=> p.IsPaid == false && p.UserId.ToString() == userId)
            .Where(p=>
                p.BuildingChargeInfo.Building.Managers.Any(bm=>bm.UserId == user.Id))
            .ToListAsync(cancellationToken: cancellationToken);
        // Units are counted once however many unpaid rows they have; for example, rows on units A,
        // A and B give 2.
        var unitsWithDebtsCount = unpaidManagedPayments.Select(p => p.UnitId).Distinct().Count();
        
        // The building and unit counts cover everything the caller manages, whether or not it has
        // debt.
        var buildingsCount = await _buildingRepository.TableNoTracking
            .Where(b=>
                b.Managers.Any(o=>o.UserId == user.Id)).CountAsync(cancellationToken: cancellationToken);
        
        var unitsCount = await _unitRepository.TableNoTracking
            .Where(u=>
                u.Building.Managers.Any(o=>o.UserId == user.Id)).CountAsync(cancellationToken: cancellationToken);

        // TotalDebts sums Amount over the rows already in memory, so with no rows it is 0.
        var result = new UserPaymentGetUnitsWithTotalDebtsApiResponseModel()
        {
            
            TotalDebts = unpaidManagedPayments.Sum(p => p.Amount),
            UnitWithDebtsCount = unitsWithDebtsCount,
            BuildingsCount = buildingsCount,
            UnitsCount = unitsCount
        };
        
        return Ok(result);
    }
    
    [HttpGet("Unit/{unitId}")]
    public async Task<IActionResult> GetTotalPerUnitWithUnitIdAsync([FromRoute]Guid unitId, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken: cancellationToken);
        // The caller must manage the unit's building or be a resident or owner of the unit; an
        // unknown unit and an unrelated caller get the same error.
        if (!await _unitRepository.TableNoTracking.AnyAsync(p => p.Id == unitId &&
                (p.Building.Managers.Any(m => m.UserId == user.Id) || p.Residents.Any(r => r.UserId == user.Id) || p.Owners.Any(o => o.UserId == user.Id)), cancellationToken))
        {
            throw new BadRequestException("کد2-شماره واحد معتبر نمی باشد");
        }
        decimal unitSumDebts = 0;
        // Unlike the own-payment endpoints, this sums unpaid rows from every user of the unit; for
        // example, unpaid amounts 150 and 250 give 400, and no rows give 0.
        var unpaidPayments = await _userPaymentRepository.TableNoTracking.Where(p => p.UnitId == unitId).Where(p=> p.IsPaid == false).ToListAsync();
        foreach (var userPayment in unpaidPayments)
        {
            unitSumDebts += userPayment.Amount;
        }
        // The response is a dictionary, so the client reads both values by these fixed key names.
        var result = new Dictionary<string, object>(){{"unitId",unitId},{"sumAmountDebts",unitSumDebts}};
        return Ok(result);
    }
    
}
