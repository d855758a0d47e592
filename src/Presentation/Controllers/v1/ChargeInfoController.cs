/*
 * Exposes version-1 HTTP endpoints through which a building manager creates, edits and deletes
 * recurring building charges, and lists cost types. Plain creation is handed to
 * IChargeInfoService. The other write routes work on the repositories directly: they check that
 * the caller manages the building, turn the deadline and monthly payment values into DateTime
 * (converting from the Persian calendar when it is detected), and store the whole-day gap between
 * them. Unit-based charges keep per-unit amounts in separate rows, tied to the charge only by
 * building and monthly payment date, so the create, update and delete routes must agree on that
 * date. Delete refuses a charge that already has a paid payment row.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.ChargeInfo.Contracts;
using Symero.Apart.Presentation.Models.ChargeInfo;
using Symero.Apart.WebInfra.CustomConverterFactory;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

/// <summary>
/// All routes here belong to API version 1.
/// </summary>
[ApiVersion("1")]
public class ChargeInfoController : BaseController
{
    #region ctor

    /// <summary>
    /// Used only to stamp the deletion time of replaced per-unit rows in UpdateCustomChargeAsync.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    /// <summary>
    /// Each repository serves one table. The routes read through Table, which is tracked, so the
    /// entities they change can be passed straight back to UpdateAsync or DeleteAsync.
    /// </summary>
    private readonly IRepository<BuildingChargeInfo> _buildingChargeInfoRepository;
    private readonly IRepository<CustomBuildingUnitsChargeInfo> _customBuildingUnitsChargeInfoRepository;
    private readonly IRepository<CostTypeBuildingCharge> _costTypeBuildingChargeRepository;
    private readonly IRepository<CostType> _costTypeRepository;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IChargeInfoService _chargeInfoService;

    /// <summary>
    /// Besides storing the injected dependencies, the constructor resolves the Tehran time zone on
    /// every construction of the controller.
    /// </summary>
    public ChargeInfoController(IRepository<BuildingChargeInfo> buildingChargeInfoRepository,
        IRepository<CustomBuildingUnitsChargeInfo> customBuildingUnitsChargeInfoRepository,
        IRepository<CostTypeBuildingCharge> costTypeBuildingChargeRepository,
        IRepository<CostType> costTypeRepository,
        IRepository<User> userRepository,
        IRepository<Building> buildingRepository,
        IRepository<UserPayment> userPaymentRepository,
        IChargeInfoService chargeInfoService)
    {
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _customBuildingUnitsChargeInfoRepository = customBuildingUnitsChargeInfoRepository;
        _costTypeBuildingChargeRepository = costTypeBuildingChargeRepository;
        _costTypeRepository = costTypeRepository;
        _userRepository = userRepository;
        _buildingRepository = buildingRepository;
        _userPaymentRepository = userPaymentRepository;
        _chargeInfoService = chargeInfoService;

        // "Asia/Tehran" is an IANA id. Whether it resolves depends on the host's time zone data,
        // and FindSystemTimeZoneById throws TimeZoneNotFoundException when it does not, which
        // fails construction of the controller.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    #endregion

    /// <summary>
    /// Creation is delegated entirely to IChargeInfoService with the caller's id as a string. The
    /// response carries whatever id the service returns.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateAsync(ChargeInfoCreateApiRequestModel model,
        CancellationToken cancellationToken)
    {
        // The caller's id comes from the authenticated identity, and each route below reads it the
        // same way.
        var userId = User.Identity.GetUserId();
        // FirstAsync throws if the token's user id has no matching row. Ids are compared as
        // strings, so the format of GetUserId must match Guid.ToString().
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        return Ok(new ChargeInfoCreateApiResponseModel
        {
            InsertedId = await _chargeInfoService.CreateAsync(model, userId, cancellationToken)
        });
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateAsync([FromRoute] Guid id, ChargeInfoCreateApiRequestModel model,
        CancellationToken cancellationToken)
    {
        var userId = User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // The building must exist and list the caller among its managers. An unknown id and a
        // building the caller does not manage both give invalid_building.
        var building = (await _buildingRepository.Table
                .Include(p => p.Managers)
                .FirstOrDefaultAsync(
                    p => p.Id == model.BuildingId &&
                         p.Managers.Any(p => p.UserId.ToString() == userId),
                    cancellationToken))
            ?? throw new BadRequestException(Translate.invalid_building);

        // An empty cost type list is refused before any date is parsed or any row is loaded.
        if (model.CostTypes.Count == 0)
            throw new BadRequestException(Translate.reason_for_register_sharje);

        string? deadlineAtUtc = null;
        string? monthlyPaymentAtUtc = null;

        // Only the deadline is tested for the Persian calendar, and the monthly payment value
        // follows the same branch. Both values must therefore be written in the same calendar.
        var isPersian = GregorianDateConvert.IsPersianDate(model.DeadlineAtUtc.ToString());

        // Conversion runs only when IsPersianDate returns exactly this string. Any other result
        // treats both values as text that DateTime.Parse can read directly.
        if (isPersian == "perisan")
        {
            deadlineAtUtc = GregorianDateConvert.ToGregorianDateString(model.DeadlineAtUtc.ToString());
            monthlyPaymentAtUtc = GregorianDateConvert.ToGregorianDateString(model.MonthlyPaymentAtUtc.ToString());

        }
        else
        {
            deadlineAtUtc = model.DeadlineAtUtc.ToString();
            monthlyPaymentAtUtc = model.MonthlyPaymentAtUtc.ToString();

        }

        // DateTime.Parse uses the current culture and throws FormatException on text it cannot
        // read, which ends the request before anything is changed.
        var deadlineAt = DateTime.Parse(deadlineAtUtc);
        var monthlyPaymentAt = DateTime.Parse(monthlyPaymentAtUtc);

        // Times of day are dropped before subtracting. For example, a payment at 14:00 and a
        // deadline three days later at 09:00 give 3, not 2. A deadline before the payment day
        // gives a negative count.
        TimeSpan differenceOfTime = deadlineAt.Date - monthlyPaymentAt.Date;
        int differenceOfTimeDay = differenceOfTime.Days;
        // The charge must belong to the building checked above, so a charge id from another
        // building gives invalid_charge_data. Cost type links are included so that Clear below
        // works on the loaded set.
        var buildingChargeInfo = await _buildingChargeInfoRepository.Table
                .Include(p => p.CostTypeBuildingCharge)
                .FirstOrDefaultAsync(p => p.Id == id && p.BuildingId == building.Id, cancellationToken)
            ?? throw new BadRequestException(Translate.invalid_charge_data);
        buildingChargeInfo.Title = model.Title;
        buildingChargeInfo.Amount = model.Amount;
        buildingChargeInfo.MonthlyPaymentAtUtc = monthlyPaymentAt;
        buildingChargeInfo.periodOfTime = model.periodOfTime;
        // The period start and the monthly payment date are both set to the same parsed value.
        buildingChargeInfo.periodOfTimeAtUtc = monthlyPaymentAt;
        buildingChargeInfo.ChargeShareType = model.ChargeShareType;
        buildingChargeInfo.DeadlineAtUtc = deadlineAt;
        buildingChargeInfo.differentOfTimeDay = differenceOfTimeDay;
        // The current cost type links are dropped and rebuilt from the request, so the stored set
        // ends up matching the request's ids.
        buildingChargeInfo.CostTypeBuildingCharge.Clear();

        // Each id costs one query. Ids with no matching cost type are skipped without error, and a
        // repeated id adds a repeated link.
        foreach (var costTypeId in model.CostTypes)
        {
            var costType = await _costTypeRepository.Table
                .FirstOrDefaultAsync(p => p.Id == costTypeId);
            if (costType != null)
            {
                buildingChargeInfo.CostTypeBuildingCharge.Add(new()
                {
                    CostType = costType,
                });
            }
                
        }
        // This route leaves per-unit rows untouched. Because delete finds those rows by
        // MonthlyPaymentAtUtc, changing that date here for a unit-based charge leaves them out of
        // its lookup.
        await _buildingChargeInfoRepository.UpdateAsync(buildingChargeInfo, cancellationToken);
        // The response reuses the create model and returns the route id.
        return Ok(new ChargeInfoCreateApiResponseModel
        {
            InsertedId = buildingChargeInfo.Id
        });
    }

    [HttpPost("CustomCharge")]
    public async Task<IActionResult> CreateCustomChargeAsync(ChargeInfoCreateCustomChargeApiRequestModel model,
        CancellationToken cancellationToken)
    {
        var userId = User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // Units are included so the membership check below can run against the loaded building
        // without further queries.
        var building = (await _buildingRepository.Table
                .Include(p => p.Managers)
                .Include(p => p.Units)
                .FirstOrDefaultAsync(
                    p => p.Id == model.BuildingId &&
                         p.Managers.Any(p => p.UserId.ToString() == userId),
                    cancellationToken))
            ?? throw new BadRequestException(Translate.invalid_building);

        // Every unit in the request must belong to this building. The first foreign unit ends the
        // request with a bare 400 before anything is written.
        foreach (var modelUnit in model.Units)
            if (!building.Units.Any(p => p.Id == modelUnit.UnitId))
                return BadRequest();


        string? deadlineAtUtc = null;
        string? monthlyPaymentAtUtc = null;

        // Date handling is the same as in UpdateAsync: only the deadline decides the calendar, and
        // the day gap ignores times of day.
        var isPersian = GregorianDateConvert.IsPersianDate(model.DeadlineAtUtc.ToString());

        if (isPersian == "perisan")
        {
            deadlineAtUtc = GregorianDateConvert.ToGregorianDateString(model.DeadlineAtUtc.ToString());
            monthlyPaymentAtUtc = GregorianDateConvert.ToGregorianDateString(model.MonthlyPaymentAtUtc.ToString());

        }
        else
        {
            deadlineAtUtc = model.DeadlineAtUtc.ToString();
            monthlyPaymentAtUtc = model.MonthlyPaymentAtUtc.ToString();

        }

        var deadlineAt = DateTime.Parse(deadlineAtUtc);
        var monthlyPaymentAt = DateTime.Parse(monthlyPaymentAtUtc);

        TimeSpan differenceOfTime = deadlineAt.Date - monthlyPaymentAt.Date;
        int differenceOfTimeDay = differenceOfTime.Days;
        // The charge share type comes from the request, whereas the per-unit rows below are
        // written whatever its value.
        var buildingChargeInfo = new BuildingChargeInfo
        {
            Title = model.Title,
            Amount = model.Amount,
            BuildingId = building.Id,
            MonthlyPaymentAtUtc = monthlyPaymentAt,
            periodOfTime = model.periodOfTime,
            periodOfTimeAtUtc = monthlyPaymentAt,
            ChargeShareType = model.ChargeShareType,
            DeadlineAtUtc = deadlineAt,
            differentOfTimeDay = differenceOfTimeDay,

        };
        // Gives the cost type loop a list to add to before the charge is first saved.
        buildingChargeInfo.CostTypeBuildingCharge = new List<CostTypeBuildingCharge>();

        // Unknown cost type ids are skipped. No check here refuses an empty list, so the charge
        // can be saved with no cost types.
        foreach (var costTypeId in model.CostTypes)
        {
            var costType = await _costTypeRepository.Table
                .FirstOrDefaultAsync(p => p.Id == costTypeId);
            if (costType != null)
            {
                buildingChargeInfo.CostTypeBuildingCharge.Add(new()
                {
                    CostType = costType,
                });
            }
                
        }
        // The shared charge is saved before the per-unit rows. If one of the later adds fails, the
        // charge row stays without its full set of unit rows.
        await _buildingChargeInfoRepository.AddAsync(buildingChargeInfo);

        foreach (var modelUnit in model.Units)
        {
            // The per-unit rows are linked to the charge only by BuildingId and the raw
            // MonthlyPaymentAtUtc. The delete path looks them up by that same pair, so these two
            // values must stay in step with the charge.
            await _customBuildingUnitsChargeInfoRepository.AddAsync(new()
            {
                BuildingId = building.Id,

                UnitId = modelUnit.UnitId,
                Amount = modelUnit.Amount,
                MonthlyPaymentAtUtc = monthlyPaymentAt
            }, cancellationToken);
        }
        // No id is returned for the new charge, unlike CreateAsync.
        return Ok();
    }


    /// <summary>
    /// Replaces a charge together with its per-unit rows. The charge is updated first, then the old
    /// unit rows are soft-deleted and new ones added.
    /// </summary>
    [HttpPut("CustomCharge/{id}")]
    public async Task<IActionResult> UpdateCustomChargeAsync([FromRoute] Guid id, ChargeInfoCreateCustomChargeApiRequestModel model,
        CancellationToken cancellationToken)
    {
        var userId = User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        var building = (await _buildingRepository.Table
                .Include(p => p.Managers)
                .Include(p => p.Units)
                .FirstOrDefaultAsync(
                    p => p.Id == model.BuildingId &&
                         p.Managers.Any(p => p.UserId.ToString() == userId),
                    cancellationToken))
            ?? throw new BadRequestException(Translate.invalid_building);

        // As on create, every listed unit must belong to the building, or the request returns a
        // bare 400.
        foreach (var modelUnit in model.Units)
            if (!building.Units.Any(p => p.Id == modelUnit.UnitId))
                return BadRequest();


        string? deadlineAtUtc = null;
        string? monthlyPaymentAtUtc = null;

        var isPersian = GregorianDateConvert.IsPersianDate(model.DeadlineAtUtc.ToString());

        if (isPersian == "perisan")
        {
            deadlineAtUtc = GregorianDateConvert.ToGregorianDateString(model.DeadlineAtUtc.ToString());
            monthlyPaymentAtUtc = GregorianDateConvert.ToGregorianDateString(model.MonthlyPaymentAtUtc.ToString());

        }
        else
        {
            deadlineAtUtc = model.DeadlineAtUtc.ToString();
            monthlyPaymentAtUtc = model.MonthlyPaymentAtUtc.ToString();

        }

        var deadlineAt = DateTime.Parse(deadlineAtUtc);
        var monthlyPaymentAt = DateTime.Parse(monthlyPaymentAtUtc);

        TimeSpan differenceOfTime = deadlineAt.Date - monthlyPaymentAt.Date;
        int differenceOfTimeDay = differenceOfTime.Days;
        var buildingChargeInfo = await _buildingChargeInfoRepository.Table
                .Include(p => p.CostTypeBuildingCharge)
                .FirstOrDefaultAsync(p => p.Id == id && p.BuildingId == building.Id, cancellationToken)
            ?? throw new BadRequestException(Translate.invalid_charge_data);
        // Kept before the charge is overwritten, because the old unit rows can be found only by
        // the date they were saved with.
        var previousMonthlyPaymentAt = buildingChargeInfo.MonthlyPaymentAtUtc;
        buildingChargeInfo.Title = model.Title;
        buildingChargeInfo.Amount = model.Amount;
        buildingChargeInfo.MonthlyPaymentAtUtc = monthlyPaymentAt;
        buildingChargeInfo.periodOfTime = model.periodOfTime;
        buildingChargeInfo.periodOfTimeAtUtc = monthlyPaymentAt;
        buildingChargeInfo.ChargeShareType = model.ChargeShareType;
        buildingChargeInfo.DeadlineAtUtc = deadlineAt;
        buildingChargeInfo.differentOfTimeDay = differenceOfTimeDay;
        // As in UpdateAsync, the loaded links are cleared and rebuilt from the request.
        buildingChargeInfo.CostTypeBuildingCharge.Clear();

        foreach (var costTypeId in model.CostTypes)
        {
            var costType = await _costTypeRepository.Table
                .FirstOrDefaultAsync(p => p.Id == costTypeId);
            if (costType != null)
            {
                buildingChargeInfo.CostTypeBuildingCharge.Add(new()
                {
                    CostType = costType,
                });
            }

        }
        await _buildingChargeInfoRepository.UpdateAsync(buildingChargeInfo, cancellationToken);

        // The unit rows of the charge's previous date give way to the ones in the request.
        var previousUnitCharges = await _customBuildingUnitsChargeInfoRepository.Table
            .Where(p => p.BuildingId == building.Id && p.MonthlyPaymentAtUtc == previousMonthlyPaymentAt)
            .ToListAsync(cancellationToken);
        // Rows are marked deleted rather than removed. DeletedAtUtc receives Tehran wall-clock
        // time, converted from the current UTC time.
        foreach (var previousUnitCharge in previousUnitCharges)
        {
            previousUnitCharge.IsDeleted = true;
            previousUnitCharge.DeletedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
        }
        // The soft-delete is saved before the new rows are added, so the replaced rows and the new
        // rows are written in separate steps.
        await _customBuildingUnitsChargeInfoRepository.UpdateRangeAsync(previousUnitCharges, cancellationToken);

        // The new rows carry the new payment date, which is what a later update or delete will
        // match on.
        foreach (var modelUnit in model.Units)
        {
            await _customBuildingUnitsChargeInfoRepository.AddAsync(new()
            {
                BuildingId = building.Id,

                UnitId = modelUnit.UnitId,
                Amount = modelUnit.Amount,
                MonthlyPaymentAtUtc = monthlyPaymentAt
            }, cancellationToken);
        }
        return Ok();
    }

    [HttpGet("CostType")]
    public async Task<IActionResult> GetAllCostTypesAsyncAsync(
     CancellationToken cancellationToken)
    {
        // All cost types are listed without tracking and without a building or user filter, and
        // the cancellation token is not passed on.
        var costTypes = await _costTypeRepository
            .TableNoTracking.ToListAsync();

        // The cost type entities are returned as they were loaded from the table.
        return Ok(costTypes);
    }

    /// <summary>
    /// Removes a charge that has no paid payments, along with its unpaid payment rows and, for
    /// unit-based charges, its per-unit rows.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteAsync(
        [FromRoute] Guid id,
        CancellationToken cancellationToken)
    {
        var userId = User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // The charge is found only when the caller manages its building. Cost types are loaded so
        // they are tracked together with the charge for the delete.
        var chargeInfo = await _buildingChargeInfoRepository.Table
            .Include(p => p.Building)
            .ThenInclude(p => p.Managers)
            .Include(p => p.CostTypeBuildingCharge)
            .ThenInclude(p => p.CostType)
            .FirstOrDefaultAsync(p => p.Id == id &&
                                      p.Building.Managers.Any(
                                          p => p.User.Id.ToString() == userId), cancellationToken);
        // An unknown id and a charge owned by another building give the same error.
        if (chargeInfo == null)
        {
            throw new BadRequestException(Translate.invalid_charge_data);
        }

        // Any payment row marked as paid blocks the delete with exist_payment. If none is paid,
        // every unpaid row for this charge is removed before the charge itself.
        var userCharges = await _userPaymentRepository.Table
            .Where(p => p.BuildingChargeInfoId == id)
            .ToListAsync(cancellationToken);
        // Only rows whose IsPaid is true block the delete. Every other row counts as unpaid and is
        // removed.
        if (userCharges.Any(p => p.IsPaid == true))
        {
            throw new BadRequestException(Translate.exist_payment);
        }
        else
        {
            foreach (var userCharge in userCharges)
            {
                await _userPaymentRepository.DeleteAsync(userCharge);
            }
        }

        // Unit-based charges have no foreign key to their per-unit rows, so those rows are matched
        // by building and by an exact MonthlyPaymentAtUtc value. Two unit-based charges in one
        // building with the same payment date would match the same rows.
        if (chargeInfo.ChargeShareType == ChargeShareType.UnitBasedCharge)
        {
            var customChargeInfos = await _customBuildingUnitsChargeInfoRepository.Table
            .Include(p => p.Unit)
            .Include(p => p.Building)
                       .Where(p => p.BuildingId == chargeInfo.BuildingId &&
                                    p.MonthlyPaymentAtUtc == chargeInfo.MonthlyPaymentAtUtc)
                       .ToListAsync(cancellationToken);
            // Each matched per-unit row is removed one by one before the charge.
            foreach (var custom in customChargeInfos)
            {
                await _customBuildingUnitsChargeInfoRepository.DeleteAsync(custom, cancellationToken);
            }
        }

        // The charge is removed last, after the rows that refer to it or share its date.
        await _buildingChargeInfoRepository.DeleteAsync(chargeInfo);
        return Ok();
    }
}
