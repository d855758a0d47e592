/*
 * Serves version 1 HTTP endpoints for building units: listing and reading units, creating and
 * editing them, assigning one owner, one resident and one contract per unit, and recording a
 * unit's resident costs and their attachments. Each action first resolves the signed-in user from
 * the identity's id string, then checks access by matching that id against building managers, unit
 * residents or unit owners. Unit, owner, resident, contract and package rows go straight through
 * repositories, while resident costs, payments and deletion go through the unit and payment
 * services. Assigning an owner or resident by mobile number can create an account with a random
 * password and sends an SMS and an in-app notification.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Win32;
using Swashbuckle.AspNetCore.Annotations;
using Symero.Apart.Domain.Building;
using WebFramework.Api;
using PackageManager = Symero.Apart.Domain.Package.PackageManager;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Enums;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.EndUser.Services.Unit.Contracts;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models.Unit;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models.UserPayment;
using Symero.Apart.Presentation.Models.Unit;
using Symero.Apart.Services.Services.ShortMessageService;
using Unit = Symero.Apart.Domain.Building.Unit;

namespace Symero.Apart.Presentation.Controllers.v1;
/// <summary>
/// Every route and action here belongs to API version 1, and the class inherits its routing and
/// shared behaviour from BaseController.
/// </summary>
[ApiVersion("1")]
public class UnitController : BaseController
{
    /// <summary>
    /// Tehran time zone, resolved once per controller instance; the local wall-clock time derived
    /// from it is what new users get as CreatedAtUtc and what package expiry is compared with.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    
    
    private readonly IRepository<User> _userRepository;
    private readonly IUnitService _unitService;
    private readonly IUserPaymentService _userPaymentService;
    private readonly IRepository<Building> _buildingRepository;
    private readonly UserManager<User> _userManager;
    private readonly IRepository<UnitContract> _unitContractRepository;
    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<UnitOwner> _unitOwnerRepository;
    private readonly IRepository<UnitResident> _unitResidentRepository;
    private readonly ISmsSender _smsSender;
    
    /// <summary>
    /// Package purchases per manager and building; CreateAsync reads and decrements their remaining
    /// unit allowance.
    /// </summary>
    private readonly IRepository<PackageManager> _packageManagerRepository;
    private readonly INotificationService _notificationService;
    
    public UnitController(IRepository<User> userRepository,
        IRepository<PackageManager> packageManagerRepository,
        IUnitService unitService,
        IUserPaymentService userPaymentService,
        IRepository<Building> buildingRepository,
        UserManager<User> userManager,
        IRepository<UnitContract> unitContractRepository, 
        IRepository<Unit> unitRepository, 
        IRepository<UnitOwner> unitOwnerRepository,
        IRepository<UnitResident> unitResidentRepository, INotificationService notificationService, ISmsSender smsSender)
    {
        _userRepository = userRepository;
        _unitService = unitService;
        _userPaymentService = userPaymentService;
        _buildingRepository = buildingRepository;
        _userManager = userManager;
        _unitContractRepository = unitContractRepository;
        _unitRepository = unitRepository;
        _unitOwnerRepository = unitOwnerRepository;
        _unitResidentRepository = unitResidentRepository;
        _smsSender = smsSender;
        _packageManagerRepository = packageManagerRepository;
        _notificationService = notificationService;
        // FindSystemTimeZoneById throws if the host has no zone with this id, which would make
        // every request that builds this controller fail.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }
    
    
    /// <summary>
    /// لیست واحد
    /// </summary>
    [HttpGet]
    public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        // FirstAsync throws when no user row has this id, so an authenticated identity without a
        // stored user fails here before any unit is read.
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // Every building is loaded with its managers and filtered in memory, so the cost grows
        // with the total number of buildings, not just the caller's.
        var allBuildings = await _buildingRepository.TableNoTracking
            .Include(p => p.Managers).ToListAsync(cancellationToken);
        
        var result = new List<Unit>();
        
        foreach (var building in allBuildings)
        {
            // Only buildings the caller manages contribute units; owner or resident links alone
            // give nothing on this route.
            if (building.Managers.Any(p => p.UserId.ToString() == userId))
            {
                // One query per managed building, with building, residents with their users, and
                // owners included so the response carries them.
                var units = await _unitRepository.TableNoTracking.Include(p => p.Building)
                    .Include(p => p.Residents).ThenInclude(r => r.User)
                    .Include(p => p.Owners)
                    .Where(p => p.BuildingId == building.Id)
                    .ToListAsync(cancellationToken);
                
                result.AddRange(units);
            }
        }
        
        
        // Returns the entity graph as loaded; an empty list when the caller manages no building.
        return Ok(result);
    }
    
    /// <summary>
    /// دریافت لست واحد هایی که متعلق به کاربر هستند را می دهد
    /// </summary>
    [HttpGet("UnitOwnedOrResidentedOrManagerByUser")]
    public virtual async Task<ActionResult> GetUnitOwnedOrResidentedOrManagedByUserAsync(CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        // Combines two sources of units: every unit in buildings the caller manages, then every
        // unit the caller owns or lives in.
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        var allBuildings = await _buildingRepository.TableNoTracking
            .Include(p => p.Managers).ToListAsync(cancellationToken);
        
        var result = new List<Unit>();
        
        foreach (var building in allBuildings)
        {
            // Manager units are loaded without navigation properties, unlike the list route.
            if (building.Managers.Any(p => p.UserId.ToString() == userId))
            {
                var units = await _unitRepository.TableNoTracking
                    .Where(p => p.BuildingId == building.Id)
                    .ToListAsync(cancellationToken);
                
                result.AddRange(units);
            }
        }
        
        // Loads all buildings with their units, residents and owners to find the caller's own
        // units in memory.
        var buildings = await _buildingRepository.TableNoTracking.Include(x => x.Units).ThenInclude(p => p.Residents)
            .Include(p => p.Units).ThenInclude(p => p.Owners)
            .ToListAsync(cancellationToken);

        foreach (var building in buildings)
        {
            foreach (var unit in building.Units)
            {
                // A unit is kept when the caller is a resident or an owner; the nested negations
                // skip only units where the caller is neither.
                if (!unit.Residents.Any(p => p.UserId.ToString() == userId))
                {
                    if (!unit.Owners.Any(p => p.UserId.ToString() == userId))
                    {
                        continue;
                    }
                }
                
                // The unit is fetched again by id so the result holds the same kind of plain unit
                // as the manager branch.
                var units = await _unitRepository.TableNoTracking
                    .Where(p => p.Id == unit.Id)
                    .ToListAsync(cancellationToken);
                
                result.AddRange(units);
            }
        }
        
        // A unit found as both managed and owned appears twice; for example, a manager who also
        // owns unit U in their building gets U from both loops, and DistinctBy keeps the first
        // copy.
        return Ok(result.DistinctBy(p => p.Id));
    }
    
    /// <summary>
    /// دریافت لست واحد هایی که متعلق به کاربر هستند را می دهد
    /// </summary>
    [HttpGet("UnitOwnedOrResidentedByUser")]
    public virtual async Task<ActionResult> GetUnitOwnedOrResidentedByUserAsync(CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        var allBuildings = await _buildingRepository.TableNoTracking
            .Include(p => p.Managers).ToListAsync(cancellationToken);
        
        var result = new List<Unit>();

        // Loads every building with its units' residents, owners and contracts; unlike the
        // previous route, managed units that the caller neither owns nor lives in are not
        // returned.
        var buildings = await _buildingRepository.TableNoTracking.Include(x => x.Units).ThenInclude(p => p.Residents)
            .Include(p => p.Units).ThenInclude(p => p.Owners)
            .Include(p => p.Units).ThenInclude(p => p.Contracts)
            .ToListAsync(cancellationToken);

        // Grouping by id keeps one building object per id, so a building repeated in the loaded
        // list is walked once.
        var distinctBuildings = buildings.GroupBy(b => b.Id)
            .Select(g => g.First())
            .ToList();

        foreach (var building in distinctBuildings)
        {
            foreach (var unit in building.Units)
            {
                // Skips units already collected, so each unit id is queried and added at most
                // once.
                if (!result.Any(p => p.Id == unit.Id))
                {
                    // Same resident-or-owner test as the previous route: only when the caller is
                    // neither does the loop move on.
                    if (!unit.Residents.Any(p => p.UserId.ToString() == userId))
                    {
                        if (!unit.Owners.Any(p => p.UserId.ToString() == userId))
                        {
                            continue;
                        }
                    }
                    
                    // Re-reads the unit with building, owners' users and residents' users
                    // included, so the response shows who is linked to it.
                    var units = await _unitRepository.TableNoTracking.Include(p => p.Building)
                        .Include(p => p.Owners).ThenInclude(p => p.User)
                        .Include(p => p.Residents).ThenInclude(p => p.User)
                        .Where(p => p.BuildingId == building.Id && p.Id == unit.Id)
                        .ToListAsync(cancellationToken);
                
                    result.AddRange(units);
                }
            }
        }
        
        return Ok(result.Distinct());
    }
    
    /// <summary>
    /// دریافت اطلاعات واحد
    /// </summary>
    /// <param name="id">شماره</param>
    [HttpGet("{id}")]
    public virtual async Task<ActionResult> GetByIdAsync([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        // Returns a single unit only to a manager of its building, loaded with managers, owners
        // and residents and their users.
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        var unit = await _unitRepository.TableNoTracking.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Include(p => p.Owners).ThenInclude(p => p.User)
            .Include(p => p.Residents).ThenInclude(p => p.User)
            .Include(p => p.Building)
            .Where(p => p.Id == id)
            .FirstOrDefaultAsync(cancellationToken);

        if (unit != null)
        {
            // Owners and residents of the unit do not pass this check; only managers of its
            // building do.
            if(unit.Building.Managers.Any(p => p.UserId.ToString() == userId))
                return Ok(unit);
        }
        
        // A missing unit and a unit outside the caller's buildings give the same empty 200
        // response.
        return Ok(null);
    }

    /// <summary>
    /// ایجاد واحد
    /// </summary>
    [HttpPost]
    public virtual async Task<ActionResult> CreateAsync([FromBody] UnitCreateApiRequestModel model, CancellationToken cancellationToken)
    {
        // Every exception in this block, including the BadRequestException thrown below, ends in
        // the catch and becomes a 400 carrying its message.
        try
        {
            // Tehran local time, compared below against the package expiry.
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // user activation
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            // Tracked query restricted to a building the caller manages; a building owned by
            // someone else behaves the same as a missing one.
            var building = await _buildingRepository.Table.Include(p => p.Managers)
                .Include(p => p.Units)
                .Where(p => p.Id == model.BuildingId && p.Managers.Any(m => m.UserId.ToString() == userId))
                .FirstOrDefaultAsync(cancellationToken);
            
            if(building == null)
                throw new BadRequestException(Translate.invalid_building);

            // Counts units already in the building; the first ten are free and anything beyond
            // needs a package.
            var countOfUnitsInBuilding = await _unitRepository.Table.Where(p => p.BuildingId == building.Id)
                .CountAsync();

            // With 9 existing units the tenth is created for free; with 10 existing units the
            // eleventh takes the package path.
            if (countOfUnitsInBuilding < 10)
            {
                // Direction always starts as "0"; only UpdateAsync sets a real value.
                var unit = await _unitRepository.AddAsync(new Unit()
                {
                    Building = building,
                    Floor = model.Floor,
                    HasWareHouse = model.HasWarehouse,
                    Direction = "0",
                    Meterage = model.Meterage,
                    HasParking = model.HasParking,
                    Name = model.Name
                }, cancellationToken);

                return Ok(new UnitCreateApiResponseModel() { CreatedUnitId = unit.Id });
            }
            else
            {
                // Picks a package bought by this user for this building that is active, still has
                // unit allowance and expires after the current Tehran time.
                var packageManager = await _packageManagerRepository.Table
                    .Where(p => p.UserId == user.Id && p.BuildingId == building.Id && p.IsPackageActive == (int)PackageActive.Actived && p.UnitCount > 0 && p.ExpiredOfTimeAtUtc > iranTime).FirstOrDefaultAsync();

                if (packageManager != null)
                {
                    // Because the query already demands UnitCount > 0, this branch is reached only
                    // if the value changes between query and check.
                    if(packageManager.UnitCount == 0)
                        throw new BadRequestException(Translate.alert_no_valid_package_manager);
                    
                    var unit = await _unitRepository.AddAsync(new Unit()
                    {
                        Building = building,
                        Floor = model.Floor,
                        HasWareHouse = model.HasWarehouse,
                        Direction = "0",
                        Meterage = model.Meterage,
                        HasParking = model.HasParking,
                        Name = model.Name
                    }, cancellationToken);

                    // Each unit created past the free ten uses one unit of allowance; a package
                    // with UnitCount 1 drops to 0 here and is switched off below, so the next
                    // creation needs another package.
                    packageManager.UnitCount--;
                    if (packageManager.UnitCount == 0)
                    {
                        packageManager.IsPackageActive = (int)PackageActive.DeActived;
                    }

                    // The unit is saved before the allowance is written back, so a failure here
                    // leaves the unit in place with the allowance unchanged.
                    await _packageManagerRepository.UpdateAsync(packageManager, cancellationToken);
                    
                    return Ok(new UnitCreateApiResponseModel() { CreatedUnitId = unit.Id });
                }
                else
                {
                    // Reached when the building already has ten or more units and no usable
                    // package exists.
                    throw new BadRequestException("لطفا برای تعداد بیشتر از 10 واحد پکیجی را خریداری کنید");
                }
            }
        }
        catch (Exception ex)
        {
            // Turns any failure, including a missing user from FirstAsync, into a 400 with the
            // exception message as the body.
            return BadRequest(ex.Message);
        }
        
    }

    /// <summary>
    /// بروز رسانی واحد
    /// </summary>
    /// <param name="id"> شماره واحد</param>
    [HttpPut("{id}")]
    public virtual async Task<ActionResult> UpdateAsync([FromRoute] Guid id, [FromBody] UnitUpdateApiRequestModel model ,CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        // Only a manager of the unit's building may edit it; otherwise the same invalid-unit error
        // is used whether or not the unit exists.
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        
        // Tracked query, so the field assignments below are what UpdateAsync writes.
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Where(p => p.Id == id)
            .FirstOrDefaultAsync(cancellationToken);

        if (unit == null || !unit.Building.Managers.Any(p => p.UserId.ToString() == userId))
            throw new BadRequestException(Translate.invalid_unit);

        
        // Every editable field is overwritten from the model, so a field left out of the request
        // body becomes its default value.
        unit.Direction = model.Direction;
        unit.Floor = model.Floor;
        unit.HasWareHouse = model.HasWarehouse;
        unit.Meterage = model.Meterage;
        unit.HasParking = model.HasParking;
        unit.Name = model.Name;
        
        await _unitRepository.UpdateAsync(unit, cancellationToken);
        
        return Ok(new UnitUpdateApiResponseModel() { UpdatedUnitId = unit.Id});
    }

    /// <summary>
    /// تعیین مالک
    /// </summary>
    [HttpPut("SetUnitOwner/{unitId}/{mobile}")]
    public virtual async Task<ActionResult> SetUnitOwnerAsync([FromRoute] Guid unitId, [FromRoute] string mobile, CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        // Assigns the account whose user name equals the given mobile number as the unit's only
        // owner, creating that account when needed.
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        
        // The unit must be in a building the caller manages; owners are loaded with their users
        // for the same-owner check.
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Include(p => p.Owners).ThenInclude(p => p.User)
            .Where(p => p.Id == unitId && p.Building.Managers.Any(m => m.UserId.ToString() == userId))
            .FirstOrDefaultAsync(cancellationToken);

        if (unit == null)
            throw new BadRequestException(Translate.invalid_unit);

        // The owner with the highest Id counts as current; reassigning the same mobile returns at
        // once, without deleting, re-adding or sending anything.
        var lastUnitOwner = unit.Owners.OrderBy(p => p.Id).LastOrDefault();

        if (lastUnitOwner != null && lastUnitOwner.User.UserName == mobile)
        {
            return Ok();
        }
        
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);

        // User names are the mobile numbers, so this lookup finds an existing account for the
        // number.
        var sourceUser = await _userRepository.Table.FirstOrDefaultAsync(p => p.UserName == mobile, CancellationToken.None);
        
        if (sourceUser == null) 
        {
            // New accounts get the mobile as both user name and normalized user name, and Tehran
            // local time as the creation stamp.
            sourceUser = new User()
            {
                UserName = mobile,
                NormalizedUserName = mobile,
                CreatedAtUtc = iranTime
            }; 
            // UserManager creates the account with a random 32-character password that is never
            // returned; the call blocks on the task instead of awaiting it.
            var createAwaiter = _userManager.CreateAsync(sourceUser,
                GenerateStrongPassword()).GetAwaiter();
            // A failed Identity create, for example a rejected user name, stops the assignment
            // before any owner row is touched.
            if (!createAwaiter.GetResult().Succeeded)
                throw new BadRequestException(Translate.invalid_user_name);
            // Re-reads the saved account from the repository so the stored row is what gets linked
            // as owner.
            sourceUser = await _userRepository.Table.FirstOrDefaultAsync(p => p.UserName == mobile, cancellationToken);

        }

        // Every existing owner of the unit is deleted, so after this call the unit has exactly one
        // owner.
        var unitOwners = await _unitOwnerRepository.Table.Where(p => p.UnitId == unitId)
            .ToListAsync(cancellationToken);
            
        await _unitOwnerRepository.DeleteRangeAsync(unitOwners, cancellationToken);

        // The message names the building and is reused as the body of the in-app notification.
        var smsText = $"شماره همراه شما توسط مدیر ساختمان {unit.Building.Name} در نرم افزار سهیم ثبت شد."
                       + "\r\nجهت استفاده ، نرم‌افزار سهیم را نصب نمایید.\r\nhttps://mobile-app.example/link";
        
        // The SMS goes to the owner's user name, which is the mobile number, tagged with the
        // action and building id.
        await _smsSender.SendAsync(user_id: sourceUser.Id, action: "createUnitOwner", destination: sourceUser.UserName,
            message: smsText, buildingId: unit.Building.Id.ToString()
            );
        
        // Records an in-app notification for the new owner, tied to this building and unit.
        await _notificationService.CreateNotificationAsync(sourceUser.Id,
            $"افزودن واحد برای ساختمان{unit.Building.Name}", smsText, unit.Building.Id, unit.Id);
        
        // The owner row is added last; if sending the SMS or notification throws, the old owners
        // are already deleted and no new owner is stored.
        await _unitOwnerRepository.AddAsync(new UnitOwner()
        {
            Unit = unit,
            User = sourceUser,
        }, cancellationToken);

        return Ok();
    }

    /// <summary>
    /// تعیین ساکن
    /// </summary>
    [HttpPut("SetUnitResident/{unitId}/")]
    public virtual async Task<ActionResult> SetUnitResidentAsync([FromRoute]Guid unitId,[FromBody] UnitSetUnitResidentApiRequestModel model, CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Include(p => p.Residents).ThenInclude(p => p.User)
            .Include(p => p.Owners).ThenInclude(p => p.User)
            .Where(p => p.Id == unitId && p.Building.Managers.Any(m => m.UserId.ToString() == userId))
            .FirstOrDefaultAsync(cancellationToken);
        

        if (unit == null)
            throw new BadRequestException(Translate.invalid_unit);

        // A resident entry must count at least one person in the unit.
        if (model.TotalResidentsInUnit < 1)
            throw new BadRequestException(Translate.resident_out_of_range);

        // As with owners, the resident with the highest Id counts as current; the same mobile only
        // updates the head count and skips re-creation and messaging.
        var lastUnitResident = unit.Residents.OrderBy(p => p.Id).LastOrDefault();

        if (lastUnitResident != null && lastUnitResident.User.UserName == model.Mobile)
        {
            lastUnitResident.TotalResidentsInUnit = model.TotalResidentsInUnit;
            await _unitResidentRepository.UpdateAsync(lastUnitResident, cancellationToken);
            
            return Ok();
        }

        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);

        // Finds or creates the resident's account the same way SetUnitOwnerAsync does, keyed by
        // mobile as user name.
        var sourceUser = await _userRepository.Table.FirstOrDefaultAsync(p => p.UserName == model.Mobile, CancellationToken.None);
        
        if (sourceUser == null) 
        {
            sourceUser = new User()
            {
                UserName = model.Mobile,
                NormalizedUserName = model.Mobile,
                CreatedAtUtc = iranTime
            }; 
            var createAwaiter = _userManager.CreateAsync(sourceUser,
                GenerateStrongPassword()).GetAwaiter();
            if (!createAwaiter.GetResult().Succeeded)
                throw new BadRequestException(Translate.invalid_user_name);
            sourceUser = await _userRepository.Table.FirstOrDefaultAsync(p => p.UserName == model.Mobile, cancellationToken);

        }

        // All previous residents are deleted, so the unit always ends up with a single resident
        // row.
        var unitResidents = await _unitResidentRepository.Table.Where(p => p.UnitId == unitId).ToListAsync(cancellationToken);

        await _unitResidentRepository.DeleteRangeAsync(unitResidents, cancellationToken);

        // No SMS or notification when the new resident is the unit's last loaded owner; for
        // example, setting the owner's own mobile as resident adds the resident quietly.
        if (unit.Owners.LastOrDefault()?.User.Id != sourceUser!.Id)
        {
            var smsText = $"شماره همراه شما توسط مدیر ساختمان {unit.Building.Name} در نرم افزار سهیم ثبت شد."
                           + "\r\nجهت استفاده ، نرم‌افزار سهیم را نصب نمایید.\r\nhttps://mobile-app.example/link";
            await _smsSender.SendAsync(user_id: sourceUser.Id, action: "createUnitResident", destination: sourceUser.UserName,
                message: smsText, buildingId: unit.Building.Id.ToString()
            );
            
            await _notificationService.CreateNotificationAsync(sourceUser.Id,
                $"افزودن واحد برای ساختمان{unit.Building.Name}", smsText, unit.Building.Id, unit.Id);
        }
        
        // Stores the resident with the head count from the request; this happens after any
        // messaging, as with owners.
        await _unitResidentRepository.AddAsync(new UnitResident()
        {
            Unit = unit,
            User = sourceUser,
            TotalResidentsInUnit = model.TotalResidentsInUnit
        }, cancellationToken);


        return Ok();
    }

    /// <summary>
    /// ایجاد و یا بروز رسانی قرارداد واحد
    /// </summary>
    [HttpPut("SetUnitContract/{unitId}")]
    public virtual async Task<ActionResult> SetUnitContractAsync(
        [FromRoute] Guid unitId, 
        [FromBody] UnitSetUnitContractApiRequestModel model,
        CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        // Replaces the unit's contract; callers who are residents of the unit or managers of its
        // building may do this, owners alone may not.
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Include(p => p.Residents).ThenInclude(p => p.User)
            .Where(p => p.Id == unitId)
            .FirstOrDefaultAsync(cancellationToken);

        // Access is refused only when the caller is in neither the residents list nor the managers
        // list.
        if (unit == null || (unit.Residents.All(p => p.UserId != user.Id) && unit.Building.Managers.All(p => p.UserId != user.Id)))
            throw new BadRequestException(Translate.invalid_unit);
        
        
        // Deleting every existing contract first keeps at most one contract per unit.
        await _unitContractRepository.DeleteRangeAsync(await _unitContractRepository.Table.Where(p => p.Unit.Id == unit.Id).ToListAsync(), cancellationToken);
        // The contract dates and amounts are copied from the request without validation in this
        // method.
        await _unitContractRepository.AddAsync(new UnitContract()
        {
            UnitId = unit.Id,
            RentPaymentInToman = model.RentPaymentInToman,
            StayPaymentInToman = model.StayPaymentInToman,
            ContractPaymentAt = model.ContractPaymentAt,
            ContractFinishDateAtUtc = model.ContractFinishDateAtUtc,
            ContractStartDateAtUtc = model.ContractStartDateAtUtc
        });
        
        return Ok();
    }

    /// <summary>
    /// دریافت قرار داد واحد
    /// </summary>
    [HttpGet("GetUnitContract/{unitId}")]
    public virtual async Task<ActionResult> GetUnitContractAsync([FromRoute] Guid unitId, CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        
        // Same access rule as SetUnitContractAsync: a resident of the unit or a manager of its
        // building.
        var unit = await _unitRepository.Table.Include(p => p.Building).ThenInclude(p => p.Managers)
            .Include(p => p.Contracts)
            .Include(p => p.Residents).ThenInclude(p => p.User)
            .Where(p => p.Id == unitId)
            .FirstOrDefaultAsync(cancellationToken);

        if (unit == null || (unit.Residents.All(p => p.UserId != user.Id) && unit.Building.Managers.All(p => p.UserId != user.Id)))
            throw new BadRequestException(Translate.invalid_unit);
        
        
        // Returns the last loaded contract, or null when none exists; since SetUnitContractAsync
        // keeps one, this is normally that contract.
        var response = unit.Contracts.LastOrDefault();

        return Ok(response);
    }

    /// <summary>
    /// حذف کردن واحد
    /// </summary>
    [HttpDelete("Manager/{id}")]
    public virtual async Task<ActionResult> DeleteAsync([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        // user activation

        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        
        // Deletion, and any access check for it, happens in the unit service, which receives the
        // caller's id as a string.
        await _unitService.DeleteUnitAsync(id, userId, cancellationToken);

        return Ok();
    }
    
    /// <summary>
    /// Records a cost for a unit and then opens an online payment for the same amount tied to that
    /// cost.
    /// </summary>
    [HttpPost("SetResidentCostForUnit/{unitId}")]
    public virtual async Task<ActionResult> SetResidentCostForUnitAsyncAsync([FromRoute] Guid unitId, [FromBody] SetResidentCostForUnitAsyncApiRequest model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // The service returns the id of the stored cost, which links the payment below and is
        // returned to the caller.
        var insertedId = await _unitService.SetResidentCostForUnitAsync(new SetResidentCostForUnitAsyncServiceRequest()
        {
            Price = model.Price,
            UnitId = unitId,
            UserId = user.Id,
            PaymentAtUtc = model.PaymentAtUtc,
            DeadlineAtUtc = model.DeadlineAtUtc,
            CostTypeId = model.CostTypeId,
            Description = model.Description,
        }, cancellationToken);

        // The building id is resolved from the unit, and both this lookup and the payment creation
        // ignore the request's cancellation token.
        await _userPaymentService.CreateUserPaymentAsync(new CreateUserPaymentServiceRequestModel()
        {
            ResidentCostForUnitId = insertedId,
            BuildingId = await _unitService.GetBuildingIdByUnitIdAsync(unitId, CancellationToken.None),
            PayBy = PayBy.Online,
            UnitId = unitId,
            UserPaymentSource = UserPaymentSource.Unit,
            Amount = model.Price,
            UserId = user.Id
        }, CancellationToken.None);
        
        // The client uses this id to attach a file through the Upload route.
        return Ok(insertedId);
    }
    
    /// <summary>
    /// Attaches an uploaded form file to the resident cost with this id; checks and storage happen
    /// in the unit service with the caller's user id.
    /// </summary>
    [HttpPost("SetResidentCostForUnit/{id}/Upload")]
    public async Task<IActionResult> UploadAttachementForResidentCostForUnitAsync(IFormFile file, [FromRoute] Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, CancellationToken.None);

        var result = await _unitService.UploadAttachmentForResidentCostForUnitAsync(id, user.Id, file, cancellationToken);
        
        return Ok(result);
    }
    
    /// <summary>
    /// Lists the resident costs the unit service returns for the caller, mapped one by one into API
    /// response objects.
    /// </summary>
    [HttpGet("GetResidentCostForUnit")]
    public async Task<IActionResult> GetResidentCostForUnitAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, CancellationToken.None);

        var list = await _unitService.GetAllResidentCostForUnitAsync(user.Id, cancellationToken);

        // Field-by-field copy, so a field added to the service model appears in the response only
        // if it is also mapped here.
        List<GetResidentCostForUnitApiResponse> responses = new List<GetResidentCostForUnitApiResponse>();
        
        foreach (var item in list)
        {
            responses.Add(new GetResidentCostForUnitApiResponse()
            {
                Id = item.Id,
                CostTypeId = item.CostTypeId,
                Description = item.Description,
                DeadlineAtUtc = item.DeadlineAtUtc,
                PaymentAtUtc = item.PaymentAtUtc,
                Price = item.Price,
                UnitId = item.UnitId,
                UserId = item.UserId,
                AttachmentAddress = item.AttachmentAddress
            });
        }

        return Ok(responses);
    }
    
    /// <summary>
    /// Returns one resident cost by id for the caller, as the unit service resolves it for this
    /// user.
    /// </summary>
    [HttpGet("GetResidentCostForUnit/{id}")]
    public async Task<IActionResult> GetResidentCostForUnitAsync([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, CancellationToken.None);

        var response = await _unitService.GetResidentCostForUnitByIdAsync(user.Id, id, cancellationToken);
        
        // Same mapping as the list route, applied to a single item.
        var result = new GetResidentCostForUnitApiResponse()
        {
            Id = response.Id,
            CostTypeId = response.CostTypeId,
            Description = response.Description,
            DeadlineAtUtc = response.DeadlineAtUtc,
            PaymentAtUtc = response.PaymentAtUtc,
            Price = response.Price,
            UnitId = response.UnitId,
            UserId = response.UserId,
            AttachmentAddress = response.AttachmentAddress
        };

        return Ok(result);
    }

    /// <summary>
    /// Builds the random password given to accounts created for owners and residents; callers never
    /// see it.
    /// </summary>
    internal static string GenerateStrongPassword()
    {
        // The pools hold 25 lowercase letters, 24 uppercase letters, 10 digits and 8 symbols, 67
        // characters in total.
        const string lower = "abcdefghijkmnopqrstuvwxyz";
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string digits = "0123456789";
        const string symbols = "!@#$%^&*";
        var all = lower + upper + digits + symbols;

        // One character from each pool comes first, so every password has at least one lowercase
        // letter, uppercase letter, digit and symbol.
        var chars = new List<char>
        {
            lower[RandomNumberGenerator.GetInt32(lower.Length)],
            upper[RandomNumberGenerator.GetInt32(upper.Length)],
            digits[RandomNumberGenerator.GetInt32(digits.Length)],
            symbols[RandomNumberGenerator.GetInt32(symbols.Length)]
        };

        // The remaining 28 positions are drawn uniformly from all 67 characters with the
        // cryptographic generator, giving 32 characters.
        while (chars.Count < 32)
            chars.Add(all[RandomNumberGenerator.GetInt32(all.Length)]);

        // The characters keep the order they were added in, so the four guaranteed ones are always
        // the first four.
        return new string(chars.ToArray());
    }
}
