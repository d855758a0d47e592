/*
 * Serves version 1 of an HTTP API for buildings that the signed-in user manages. It can list
 * buildings, fetch one building, summarise unpaid debts for one or all of them, and create, update
 * or delete a building. Most actions read the caller's id from the identity and load the matching
 * user row, then compare that id as a string against each building's Managers entries to decide
 * access. Debt figures are sums of UserPayment amounts where IsPaid is false. Create sets the
 * caller as a manager and then sends them a notification, and delete is handed to the building
 * service.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.EndUser.Services.Building.Contracts;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Controllers;
using Symero.Apart.Presentation.Models.Building;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class BuildingController : BaseController
{
    private readonly UserManager<User> _userManager;
    private readonly IRepository<Domain.Building.Building> _buildingRepository;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Province> _provinceRepository;
    private readonly IRepository<City> _cityRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly INotificationService _notificationService;
    private readonly IBuildingService _buildingService;
    /// <summary>
    /// Created once per controller instance and used only by CreateAsync to stamp the new manager
    /// link with local time.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;

    public BuildingController(
        UserManager<User> userManager,
        IRepository<Domain.Building.Building> buildingRepository,
        IRepository<User> userRepository,
        IRepository<Province> provinceRepository,
        IRepository<City> cityRepository,
        IRepository<UserPayment> userPaymentRepository,
        INotificationService notificationService,
        IBuildingService buildingService)
    {
        _userManager = userManager;
        _buildingRepository = buildingRepository;
        _userRepository = userRepository;
        _provinceRepository = provinceRepository;
        _cityRepository = cityRepository;
        _userPaymentRepository = userPaymentRepository;
        _notificationService = notificationService;
        _buildingService = buildingService;
        // FindSystemTimeZoneById throws when the host has no zone with this id, so in that case
        // the controller cannot be constructed at all.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    [HttpGet]
    public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        // FirstAsync throws if no user row matches the caller's id, so an unknown caller fails
        // here before any building is queried.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // Loads every building untracked, with managers, charge infos, their cost types, custom
        // unit charges, extra costs, province and city.
        var buildings = await _buildingRepository.TableNoTracking
            .Include(p => p.Managers)
            .Include(p => p.BuildingChargeInfos)
                .ThenInclude(bci => bci.CostTypeBuildingCharge)
                    .ThenInclude(ctbc => ctbc.CostType)
            .Include(p => p.CustomBuildingUnitsChargeInfos)
            .Include(p => p.ExtraCosts)
            .Include(b=>b.Province)
            .Include(b=>b.City)
            .ToListAsync(cancellationToken);

        var result = new List<Domain.Building.Building>();

        // The manager check runs in memory over the loaded list, so the result holds only
        // buildings whose Managers include the caller.
        foreach (var building in buildings)
        {
            if (building.Managers.Any(p => p.UserId.ToString() == userId))
            {
                result.Add(building);
            }
        }

        return Ok(result);
    }

    [HttpGet("{id}")]
    public virtual async Task<ActionResult> GetByIdAsync([FromRoute]Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // Uses the tracked table and, unlike the list action, also includes Units.
        var building = await _buildingRepository.Table
            .Include(p => p.Managers)
            .Include(p => p.BuildingChargeInfos)
                .ThenInclude(bci => bci.CostTypeBuildingCharge)
                    .ThenInclude(ctbc => ctbc.CostType)
            .Include(p => p.CustomBuildingUnitsChargeInfos)
            .Include(p => p.ExtraCosts)
            .Include(p => p.Units)
            .Include(b=>b.Province)
            .Include(b=>b.City)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        // A missing building and a building the caller does not manage give the same empty Ok
        // result, so the two cases look alike to the client.
        if (building != null && building.Managers.Any(p => p.UserId.ToString() == userId))
            return Ok(building);

        return Ok(null);
    }
    
    [HttpGet("Manager/{id}")]
    public virtual async Task<ActionResult> GetBuildingDetailsWithTotalDebtsAsync([FromRoute]Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // Only charge infos and managers are included, because the response copies scalar fields
        // and the debts come from separate queries.
        var building = await _buildingRepository.TableNoTracking
            .Include(p => p.BuildingChargeInfos)
            .Include(p => p.Managers)
            .Where(p => p.Id == id)
            .FirstOrDefaultAsync(cancellationToken);

        if (building != null && building.Managers.Any(p => p.UserId.ToString() == userId))
        {
            var result = new GetBuildingDetailsWithTotalDebtsAsyncApiResponseModel();

            result.Address = building.Address;
            result.Id = building.Id;
            result.Name = building.Name;
            result.Meterage = building.Meterage;
            result.UnitCount = building.UnitsCount;
            result.Direction = building.Direction;
            result.HasLobby = building.HasLobby;
            result.HassElevator = building.HasElevator;

            // Adds two separate sums: unpaid payments linked through a building charge info, and
            // unpaid payments linked through an extra cost. For example, unpaid charges of 100 and
            // 50 plus an unpaid extra cost of 30 give 180.
            result.TotalDebts = 
                  await _userPaymentRepository.TableNoTracking
                                            .Include(p => p.BuildingChargeInfo)
                                            .ThenInclude(p => p.Building)
                                            .Where(p => p.BuildingChargeInfo.Building.Id == building.Id)
                                            .Where(p => !p.IsPaid)
                                            .SumAsync(p => p.Amount)
                + await _userPaymentRepository.TableNoTracking
                                            .Include(p => p.ExtraCost)
                                            .ThenInclude(p => p.Building)
                                            .Where(p => p.ExtraCost.Building.Id == building.Id)
                                            .Where(p => !p.IsPaid)
                                            .SumAsync(p => p.Amount);

            return Ok(result);
        }

        return Ok(null);
    }

    [HttpGet("Manager")]
    public virtual async Task<ActionResult> GetAllBuildingDetailsWithTotalDebtsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // The manager filter is applied in the query, so the check inside the loop repeats a
        // condition that every loaded building already meets.
        var buildings = await _buildingRepository.Table
            .Include(p => p.Managers)
                .ThenInclude(p => p.User)
            .Include(p => p.Units)
            .Where(p => p.Managers.Any(q=>q.UserId.ToString() == userId))
            .ToListAsync(cancellationToken);

        var result = new GetAllBuildingDetailsWithTotalDebtsApiResponseModel();

        result.Buildings = new();
        result.UnitsCount = 0;

        foreach (var building in buildings)
        {
            if (building != null)
            {
                if(building.Managers.Any(p => p.UserId.ToString() == userId))
                {
                    // TotalDebts here sums unpaid payments by the payment's own BuildingId, not
                    // through charge infos. UnitsWithDebtsCount counts distinct UnitId values
                    // among unpaid payments reached through an extra cost, a custom unit charge or
                    // a building charge. For example, unpaid payments on units A, A and B count as
                    // 2.
                    result.Buildings.Add(new()
                    {
                        Address = building.Address,
                        Id = building.Id,
                        Name = building.Name,
                        Meterage = building.Meterage,
                        UnitCount = building.UnitsCount,
                        TotalDebts = await _userPaymentRepository.Table
                                                          .Where(p => p.BuildingId == building.Id)
                                                          .Where(p => !p.IsPaid)
                                                          .SumAsync(p=>p.Amount),
                        UnitsWithDebtsCount = await _userPaymentRepository.TableNoTracking
                                                          .Include(p => p.ExtraCost)
                                                          .ThenInclude(p => p.Building)
                                                          .Include(p => p.CustomBuildingUnitsChargeInfo)
                                                          .ThenInclude(p => p.Building)
                                                          .Include(p => p.BuildingChargeInfo)
                                                          .ThenInclude(p => p.Building)
                                                          .Where(p => p.ExtraCost.Building.Id == building.Id || p.CustomBuildingUnitsChargeInfo.Building.Id == building.Id || p.BuildingChargeInfo.Building.Id == building.Id)
                                                          .Where(p => !p.IsPaid)
                                                          .Select(p => p.UnitId)
                                                          .Distinct()
                                                          .CountAsync()
                    });
                }
            }
            // Adds up units across all loaded buildings. For example, buildings with 4 and 6 units
            // give 10.
            result.UnitsCount += building.Units.Count();
            // Recomputed on every pass as the sum over the buildings added so far, so after the
            // last pass it covers all of them.
            result.UnitsWithDebtsCount = result.Buildings.Sum(p => p.UnitsWithDebtsCount);
        }

        result.TotalDebts = result.Buildings.Sum(p => p.TotalDebts);
        // Counts the buildings returned by the query, which already holds only buildings the
        // caller manages.
        result.BuildingCount = buildings.Count();

        return Ok(result);
    }

    [HttpDelete("Manager/{id}")]
    public virtual async Task<ActionResult> DeleteAsync([FromRoute]Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // The caller's id is passed along, and the service decides what a delete by this user is
        // allowed to do.
        await _buildingService.DeleteBuildingAsync(id, userId, cancellationToken);

        return Ok();
    }
   
    [HttpPost]
    public virtual async Task<ActionResult> CreateAsync(BuildingCreateApiRequestModel model, CancellationToken cancellationToken)
    {
        try
        {
            // Local Tehran time is worked out once and used as the new manager link's creation
            // stamp.
            DateTime utcNow = DateTime.UtcNow;
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            var province = await _provinceRepository.Table.FirstOrDefaultAsync(p => p.Id == model.ProvinceId);

            if (province == null)
            {
                throw new BadRequestException(Translate.invalid_province);
            }

            // The city must match the given id and also belong to the province found above. A
            // valid city from another province is rejected.
            var city = await _cityRepository.Table.FirstOrDefaultAsync(p => p.Id == model.CityId && p.ProvinceId == province.Id);

            if (city == null)
            {
                throw new BadRequestException(Translate.invalid_city);
            }

            // Zero or negative floor area is rejected before anything is written.
            if (model.Meterage <= 0)
            {
                throw new BadRequestException(Translate.invalid_meterage);
            }

            // AddAsync returns the stored entity, and its Id is needed for the notification below,
            // so the notification must come after this call.
            var building = await _buildingRepository.AddAsync(new Domain.Building.Building
            {
                Name = model.Name,
                Address = model.Address,
                HasElevator = model.HasElevator,
                UnitsCount = model.UnitsCount,
                ConstrationYear = model.ConstructionYear,
                City = city,
                Province = province,
                HasLobby = model.HasLobby,
                HasRamp = model.HasRamp,
                ElevatorsCount = model.ElevatorsCount,
                GeoLocation = model.GeoLocation,
                Direction = model.Direction,
                Location = model.Location,
                Meterage = model.Meterage,
                Usage = model.Usage,
                Managers = new List<BuildingManager>()
                {
                    new BuildingManager()
                    {
                        // The creator becomes the building's only manager, and that link is what
                        // the ownership checks in the other actions depend on.
                        User = user,
                        CreatedAtUtc = iranTime
                    }
                },
            }, cancellationToken);

            // The building name fills the translated body template.
            var notificationBody = string.Format(Translate.notificationBodyBuilding, model.Name);
            await _notificationService.CreateNotificationAsync(user.Id, Translate.notificationTitleBuilding, notificationBody, buildingId: building.Id);

            return Ok();
        }
        catch (Exception exp)
        {
            // Every exception in this action, including the validation errors thrown above and a
            // failed user lookup, is turned into a 400 response carrying the exception message.
            return BadRequest(exp.Message);
        }
    }

    /// <summary>
    /// Takes the same request model as create. It checks province and city the same way, and leaves
    /// the meterage check to create only.
    /// </summary>
    [HttpPut("{id}")]
    public virtual async Task<ActionResult> UpdateAsync([FromRoute]Guid id, BuildingCreateApiRequestModel model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        var province = await _provinceRepository.Table.FirstOrDefaultAsync(p => p.Id == model.ProvinceId);

        if (province == null)
        {
            throw new BadRequestException(Translate.invalid_province);
        }

        var city = await _cityRepository.Table.FirstOrDefaultAsync(p => p.Id == model.CityId && p.ProvinceId == province.Id);

        if (city == null)
        {
            throw new BadRequestException(Translate.invalid_city);
        }

        // Managers are included so that the ownership check below can run on the loaded entity.
        var building = await _buildingRepository.Table.Include(p => p.Managers).ThenInclude(p=>p.User).FirstOrDefaultAsync(p => p.Id == id);
        if (building == null)
        {
            throw new BadRequestException(Translate.invalid_building);
        }

        // Not managing the building raises the same error as a missing building, so the response
        // does not show whether the id exists.
        if (!building.Managers.Any(p => p.UserId.ToString() == userId))
        {
            throw new BadRequestException(Translate.invalid_building);
        }

        // Every editable field is overwritten from the model, including GeoLocation, while the
        // Managers collection is left as it is.
        building.Name = model.Name;
        building.Address = model.Address;
        building.HasElevator = model.HasElevator;
        building.UnitsCount = model.UnitsCount;
        building.ConstrationYear = model.ConstructionYear;
        building.City = city;
        building.Province = province;
        building.HasLobby = model.HasLobby;
        building.HasRamp = model.HasRamp;
        building.ElevatorsCount = model.ElevatorsCount;
        building.Direction = model.Direction;
        building.Location = model.Location;
        building.GeoLocation = model.GeoLocation;
        building.Meterage = model.Meterage;
        building.Usage = model.Usage;

        // The entity was loaded from the tracked table, so the repository update saves the changes
        // made above.
        await _buildingRepository.UpdateAsync(building, cancellationToken);
        return Ok();
    }
}
