/*
 * Serves the admin panel's building pages. List and detail actions project buildings, units,
 * residents, owners, charges, extra costs, payments and sent SMS into view models and hand them to
 * the views through ViewBag. JSON actions create units and charges and delete units and buildings.
 * Charge creation and both deletions go through the end-user services via JsonAnswerAsync, which
 * turns a BadRequestException into a status false reply. Unit creation first turns owner and
 * resident mobile numbers into user ids with CreateOrReturnUserId, then adds the unit, its
 * resident row and its owner row. Timestamps written here come from _iranTimeZone.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Package;
using Symero.Apart.Domain.Enums;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Presentation.EndUser.Services.Building.Contracts;
using Symero.Apart.Presentation.EndUser.Services.ChargeInfo.Contracts;
using Symero.Apart.Presentation.EndUser.Services.Unit.Contracts;
using Symero.Apart.Presentation.Models.Building;
using Symero.Apart.Presentation.Models.ChargeInfo;
using Symero.Apart.Presentation.Models.UserPayment;
using Symero.Apart.WebInfra.Filters;
using Entities;
using Building = Symero.Apart.Domain.Building.Building;

namespace Symero.Apart.Presentation.Controllers.Home;

/// <summary>
/// SessionCheckFilter is resolved from DI and runs before every action in this controller.
/// </summary>
[ServiceFilter(typeof(SessionCheckFilter))]

public class BuildingController:Controller
    {
        /// <summary>
        /// Set once in the constructor. The CreatedAtUtc values written by this controller hold
        /// Tehran local time taken from this zone, not UTC.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;

        private readonly IRepository<Province> _provinceRepository;
        private readonly IRepository<SendSms> _sendSmsRepository;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Unit> _unitRepository;
        private readonly IRepository<UnitOwner> _unitOwnerRepository;
        private readonly IRepository<UnitResident> _unitResidentRepository;
        private readonly IRepository<BuildingManager> _buildingManagerRepository;
        private readonly IRepository<BuildingChargeInfo> _buildingChargeInfoRepository;
        private readonly IRepository<ExtraCost> _buildingExtraChargeInfoRepository;
        private readonly IRepository<UserPayment> _userPaymentRepository;

        private readonly IRepository<PackageManager> _packageManagerRepository;
        private readonly IRepository<CostType> _costTypeRepository;
        private readonly IChargeInfoService _chargeInfoService;
        private readonly IUnitService _unitService;
        private readonly IBuildingService _buildingService;
        

    public BuildingController(IRepository<SendSms> sendSmsRepository,IRepository<Building> buildingRepository ,IRepository<User> userRepository, IRepository<Unit> unitRepository, IRepository<UnitOwner> unitOwnerRepository, IRepository<UnitResident> unitResidentRepository, IRepository<BuildingManager> buildingManagerRepository, IRepository<Province> provinceRepository, IRepository<BuildingChargeInfo> buildingChargeInfoRepository, IRepository<ExtraCost> buildingExtraChargeInfoRepository, IRepository<PackageManager> packageManagerRepository, IRepository<UserPayment> userPaymentRepository, IRepository<CostType> costTypeRepository, IChargeInfoService chargeInfoService, IUnitService unitService, IBuildingService buildingService)
    {
        _sendSmsRepository = sendSmsRepository;
        _buildingManagerRepository = buildingManagerRepository;
        _buildingRepository = buildingRepository;
        _userRepository = userRepository;
        _unitRepository = unitRepository;
        _unitOwnerRepository = unitOwnerRepository;
        _unitResidentRepository = unitResidentRepository;
        _provinceRepository = provinceRepository;
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _buildingExtraChargeInfoRepository = buildingExtraChargeInfoRepository;
        _userPaymentRepository= userPaymentRepository;
        _packageManagerRepository = packageManagerRepository;
        _costTypeRepository = costTypeRepository;
        _chargeInfoService = chargeInfoService;
        _unitService = unitService;
        _buildingService = buildingService;
                // Runs for every request that builds this controller, so a host without this zone
                // id fails before any action starts.
                _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");

    }
    [HttpGet("home/buildings")]
    public async Task<IActionResult> getListbuilding()
    {
        try
        {
            // Gives one row per non-deleted manager link, newest first, so a building with two
            // managers is listed twice. The mobile is shown in local form, for example
            // 00989121234567 becomes 09121234567.
            var list_buildings = await _buildingManagerRepository.Table.Include(e => e.Building).Include(e=>e.User).Include(e=>e.Building.City).Include(e=>e.Building.Province).Where(e=>e.IsDeleted==false).OrderByDescending(i => i.CreatedAtUtc).Select(e=>new AdminListBuildingInfo{
                BuildingId=e.BuildingId,BuildingName=e.Building.Name,FullName=e.User.FirstName+" "+e.User.LastName,MobileManager=e.User.UserName.Replace("0098","0"),
                CityName=e.Building.City.Name,ProvinceName=e.Building.Province.Name,CountUnit=e.Building.UnitsCount,CreatedAtUtc=e.CreatedAtUtc}).ToListAsync();
            // The view reads this list from ViewBag, not from a model.
            ViewBag.list_buildings = list_buildings;
            return View("~/Views/Home/Building/Building.cshtml");
        }catch(Exception ex)
        {
            return Ok(ex.Message);
        }
    }

        [HttpGet("home/buildings/{id}/show")]
    public async Task<IActionResult> getBuildingGetByIdDetail([FromRoute]Guid id)
    {
        // FirstAsync throws when the building has no non-deleted manager row, so the whole detail
        // page fails for such an id instead of showing empty data.
        var buildingManager = await _buildingManagerRepository.Table.Where(e=>e.BuildingId==id).Include(e => e.Building).Include(e=>e.User).Include(e=>e.Building.City).Include(e=>e.Building.Province).Where(e=>e.IsDeleted==false).FirstAsync();
        ViewBag.detailBuildings=buildingManager;

        // Sorting by name length before name puts numeric names in natural order: "2" (length 1)
        // comes before "10" (length 2), where a plain string sort would put "10" first. Each unit
        // shows only its first resident. A unit with none gets 0 through the nullable cast and ??
        // 0. The mobile stays in the stored 0098 form here.
        var unit_list=await _unitRepository.Table.Include(e=>e.Residents).ThenInclude(r=>r.User).Where(e=>e.BuildingId==id).OrderBy(e=>e.Name.Length).ThenBy(e=>e.Name)
        .Select(e=>new AdminListResidentBuildings{UnitId=e.Id,Mobile=e.Residents.FirstOrDefault().User.UserName,UnitName=e.Name,
        CreatedAtUtc=e.CreatedAtUtc,
        TotalResidentsInUnit=(int?)e.Residents.FirstOrDefault().TotalResidentsInUnit ?? 0,
        FullName=e.Residents.FirstOrDefault().User.FirstName+" "+e.Residents.FirstOrDefault().User.LastName
        }).ToListAsync();
        ViewBag.detailBuildingsUnitsResidents=unit_list;

// Only the building id filters these payments, and no order is requested, so they come back in
// database order.
var payments = await _userPaymentRepository.Table.Where(p => p.BuildingId == id).Select(e => new AdminListPaymentInfo
            {
                PaymentId = e.Id,
                Amount = e.Amount,
                BuildingChargeInfoId = e.BuildingChargeInfoId,
                ExtraCostId = e.ExtraCostId,
                OrderId = e.OrderId,
                PayBy = e.PayBy,
                TrackingNumber = e.TrackingNumber,
                PaymentAtUtc = e.PaymentAtUtc,
                CreatedAtUtc = e.CreatedAtUtc,
            }).ToListAsync();
        ViewBag.listPaymentforBuilding=payments;

        // Only the building id filters these charge rows. No IsDeleted condition is applied here.
        var charge_list= await _buildingChargeInfoRepository.Table.Where(e=>e.BuildingId==id).Select(e=>new AdminListChargeCustomCharge{
            Title=e.Title,Amount=e.Amount,ChargeShareType=e.ChargeShareType,
            PeriodOfTime=e.periodOfTime,PeriodOfTimeAtUtc=e.periodOfTimeAtUtc,CreatedAtUtc=e.CreatedAtUtc
        }).ToListAsync();
        ViewBag.listChargeCustomCharge=charge_list;

        // SendSms keeps BuildingId as a string, so the route Guid is compared through ToString. No
        // tracking is used because the rows are only displayed.
        var sms_list=await _sendSmsRepository.TableNoTracking.Where(p => p.BuildingId == id.ToString()).OrderByDescending(i => i.CreatedAtUtc).ToListAsync();
        ViewBag.detailBuildingsSms=sms_list;

        return View("~/Views/Home/Building/BuildingShow.cshtml");
    }

    [HttpGet("home/buildings/{id}/create/unit")]
    public async Task<IActionResult> getViewCreateUnitBuilding([FromRoute] Guid id)
    {
        // Returns a list of zero or one building, not a single entity. An unknown or deleted id
        // gives an empty list instead of an exception.
        var mybuilding=await _buildingRepository.Table.Where(e => e.Id == id).Where(e=>e.IsDeleted==false).ToListAsync();
                ViewBag.buildingId = id;

        ViewBag.detailBuilding = mybuilding;
        return View("~/Views/Home/Building/CreateUnit.cshtml");


    }
    /// <summary>
    /// Creates one unit with one resident row and one owner row. Status 1 means the owner lives
    /// there, so one user fills both rows. Status 0 needs separate owner and resident numbers. Any
    /// other status is refused before anything is written.
    /// </summary>
    [HttpPost("home/buildings/create/unit")]
    public async Task<IActionResult> saveCreateUnitBuilding(Guid building_id, int meterage_unit,int floor_unit,bool HasWarehouse,string type_position,string name,bool is_parking,int count_resident,int status,string phone_resident,string phone_owner,CancellationToken cancellationToken)
    {
         // iran time
        var utcNow = DateTime.UtcNow;
        // This local time is stored in the resident and owner CreatedAtUtc fields.
        DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // -1 is only a starting value. Both accepted status branches overwrite it before it is
        // used, and every other status returns early.
        var UserOwnerId=-1;
        var UserResidentId=-1;

        // بررسی ست بودن شماره موبایل مالک و ساکن با توجه به وضعیت انتخاب شده 
        if(status==1)
        {
            if(phone_owner==null)
            {
                                return Json(new { status=false, message = "شماره موبایل مالک را وارد  کنید"  });

            }
            // The owner is also the resident, so the same user id goes into both rows.
            UserOwnerId= await CreateOrReturnUserId(phone_owner,cancellationToken);
            UserResidentId=UserOwnerId;
        }
        else  if(status==0)
        {
             // Both numbers are required. If the same number is entered twice, both resolve to one
             // user id.
             if(phone_resident==null || phone_owner==null)
            {
                                return Json(new { status=false, message = "شماره موبایل مالک یا مستاجر را وارد  کنید"  });

            }

            UserOwnerId= await CreateOrReturnUserId(phone_owner,cancellationToken);
            UserResidentId= await CreateOrReturnUserId(phone_resident,cancellationToken);
        }else
        {
                        return Json(new { status=false, message = "وضعیت نامعتبر است"  });
        }

        // بررسی پکیج بودن برای ایجاد واحد
        var count_unit=await _unitRepository.TableNoTracking.Where(p=>p.BuildingId == building_id).CountAsync();
        // Up to 10 units are allowed without a package. With 9 existing units the check (9 > 9) is
        // false and the 10th unit is added. With 10 existing units, adding the 11th needs at least
        // one active package for the building.
        if(count_unit > 9)
        {
                var count_package=await _packageManagerRepository.TableNoTracking.Where(p=>p.BuildingId==building_id && p.IsPackageActive==(int)PackageActive.Actived).CountAsync();
                if(count_package==0)
                {
                                    return Json(new { status=false, message = "کاربر باید یک پکیج خریداری نماید"  });
                }
        }


        // The returned entity supplies unit.Id, which links the resident and owner rows, so the
        // unit must be added before them.
        var unit= await _unitRepository.AddAsync(new Unit 
        {
            BuildingId=building_id,
            Floor=floor_unit,
            HasWareHouse=HasWarehouse,
            Direction=type_position,
            Meterage=meterage_unit,
            HasParking=is_parking,
            Name=name
        },cancellationToken);

        // TotalResidentsInUnit stores the head count from the form on the resident row, not on the
        // unit.
        await _unitResidentRepository.AddAsync(new UnitResident{
            UserId=UserResidentId,
            UnitId=unit.Id,
            TotalResidentsInUnit=count_resident,
            CreatedAtUtc=iranTime,
            IsDeleted=false},
            cancellationToken
            );

        await _unitOwnerRepository.AddAsync(new UnitOwner{
            UserId=UserOwnerId,
            UnitId=unit.Id,
            CreatedAtUtc=iranTime,
            IsDeleted=false},
            cancellationToken
            );


        return Json(new { status=true, message = "اطلاعات با موفقیت ذخیره شد!"  });


    }

        [HttpGet("home/buildings/Unit/Owners")]
    public async Task<IActionResult> GetListOwnerUnits()
    {
        // Gives one row per non-deleted unit, newest first, showing only the unit's first owner
        // together with its building.
        var list_owners=await _unitRepository.Table.Include(e=>e.Owners).ThenInclude(r=>r.User).Where(e=>e.IsDeleted==false).OrderByDescending(i => i.CreatedAtUtc)
        .Select(e=>new AdminListOwnerInfo{BuildingId=e.Building.Id.ToString(),BuildingName=e.Building.Name,Mobile=e.Owners.FirstOrDefault().User.UserName,UserId=e.Owners.FirstOrDefault().UserId.ToString(),
        UnitId=e.Id.ToString(),UnitName=e.Name,CreatedAtUtc=e.CreatedAtUtc,
        FullName=e.Owners.FirstOrDefault().User.FirstName+" "+e.Owners.FirstOrDefault().User.LastName
        }).ToListAsync();
        
        ViewBag.list_units = list_owners;
        return View("~/Views/Home/Building/Owners.cshtml");
    }

        [HttpGet("home/buildings/Unit/Residents")]
    public async Task<IActionResult> GetListResidentUnits()
    {
        // Has the same shape as the owner list and reuses AdminListOwnerInfo, but reads the first
        // resident of each unit.
        var list_residents=await _unitRepository.Table.Include(e=>e.Owners).ThenInclude(r=>r.User).Where(e=>e.IsDeleted==false).OrderByDescending(i => i.CreatedAtUtc)
        .Select(e=>new AdminListOwnerInfo{BuildingId=e.Building.Id.ToString(),BuildingName=e.Building.Name,Mobile=e.Residents.FirstOrDefault().User.UserName,UserId=e.Residents.FirstOrDefault().UserId.ToString(),
        UnitId=e.Id.ToString(),UnitName=e.Name,CreatedAtUtc=e.CreatedAtUtc,
        FullName=e.Residents.FirstOrDefault().User.FirstName+" "+e.Residents.FirstOrDefault().User.LastName
        }).ToListAsync();
        
        ViewBag.list_units = list_residents;
        return View("~/Views/Home/Building/Residents.cshtml");
    }

        [HttpGet("home/buildings/Charges")]
    public async Task<IActionResult> GetListCharges()
    {
        // Each non-deleted charge is shown with the name and mobile of its building's first
        // manager.
        var list_charge=await _buildingChargeInfoRepository.Table.Include(e=>e.Building).ThenInclude(e=>e.Managers).ThenInclude(r=>r.User).Where(e=>e.IsDeleted==false).OrderByDescending(i => i.CreatedAtUtc)
        .Select(e=>new AdminListChargeInfo{Title=e.Title,BuildingName=e.Building.Name,Mobile=e.Building.Managers.FirstOrDefault().User.UserName,
        Amount=e.Amount,ChargeShareType=e.ChargeShareType,
        FullName=e.Building.Managers.FirstOrDefault().User.FirstName+" "+e.Building.Managers.FirstOrDefault().User.LastName,CreatedAtUtc=e.CreatedAtUtc
        }).ToListAsync();
        
        ViewBag.list_sharge = list_charge;
        return View("~/Views/Home/Building/Charges.cshtml");
    }

    // نمایش صفحه ایجاد شارژ برای ساختمان خاص
    [HttpGet("home/buildings/{id}/create/charge")]
    public async Task<IActionResult> getViewCreateShargeBuilding([FromRoute]Guid id)
    {

        // As with the unit form, this loads zero or one building into a list.
        var buildings=await _buildingRepository.Table.Where(e => e.Id == id).Where(e=>e.IsDeleted==false).ToListAsync();

        ViewBag.detailBuilding = buildings;
        // Cost types fill the charge form's choices and are loaded without tracking.
        ViewBag.costTypes = await _costTypeRepository.TableNoTracking.ToListAsync();
        return View("~/Views/Home/Building/CreateCharge.cshtml");
    }
    [HttpPost("home/buildings/create/charge")]
    public async Task<IActionResult> saveCreateChargeBuilding(ChargeInfoCreateApiRequestModel model,CancellationToken cancellationToken)
    {
        
        // Creation goes through the same service the app uses, with null as the second argument. A
        // BadRequestException from validation comes back as status false carrying the service's
        // message.
        return await JsonAnswerAsync(() => _chargeInfoService.CreateAsync(model, null, cancellationToken), "اطلاعات با موفقیت ذخیره شد!");

    }
            [HttpGet("home/buildings/ExtraCharges")]
    public async Task<IActionResult> GetListExtraCharges()
    {
        // FullName comes from the building's first manager, which the projection reaches directly.
        // The included User is not read by this projection.
        var list_extra_charge=await _buildingExtraChargeInfoRepository.Table.Include(e=>e.Building).Include(e=>e.User).Where(e=>e.IsDeleted==false)
        .OrderByDescending(i => i.CreatedAtUtc)
        .Select(e=>new AdminListExtraCharges{Title=e.Title,BuildingName=e.Building.Name,
        Amount=e.Amount,
        FullName=e.Building.Managers.FirstOrDefault().User.FirstName+" "+e.Building.Managers.FirstOrDefault().User.LastName,DeadlineAtUtc=e.DeadlineAtUtc,CreatedAtUtc=e.CreatedAtUtc
        }).ToListAsync();
        
        ViewBag.list_extra_sharge = list_extra_charge;
        return View("~/Views/Home/Building/ExtraCharges.cshtml");
    }

    [HttpPost("home/buildings/unit/{id}/delete")]
    public async Task<IActionResult> deleteUnitwithId([FromRoute]Guid id,CancellationToken cancellationToken)
    {
     
     // Deletion rules live in the unit service. Only a BadRequestException from it becomes a
     // status false reply.
     return await JsonAnswerAsync(() => _unitService.DeleteUnitAsync(id, null, cancellationToken), "عملیات حذف با موفقیت انجام شد!");
        
    }

    [HttpPost("home/buildings/{id}/delete")]
    public async Task<IActionResult> deleteBuilding([FromRoute]Guid id,CancellationToken cancellationToken)
    {
     // Deletion goes through the building service, with null as the second argument, as in the
     // other service calls.
     return await JsonAnswerAsync(() => _buildingService.DeleteBuildingAsync(id, null, cancellationToken), "عملیات حذف با موفقیت انجام شد!");
    }

    // کار مشترک با اپ؛ پیام رد آن همان پیام اپ است
    private async Task<IActionResult> JsonAnswerAsync(Func<Task> action, string message)
    {
        // Only BadRequestException is caught. Any other exception reaches the framework unhandled.
        // Success and refusal share one JSON shape, so callers must read status.
        try
        {
            await action();
        }catch(BadRequestException ex)
        {
            return Json(new { status=false, message = ex.Message  });
        }
        return Json(new { status=true, message });
    }

    /// <summary>
    /// Turns local mobile form into the stored user-name form. " 09121234567" is trimmed and
    /// becomes 00989121234567. Input not starting with 0 is returned trimmed and otherwise as
    /// typed. Blank input returns an empty string.
    /// </summary>
    private string NormalizeMobile(string phone)
{
    if (string.IsNullOrWhiteSpace(phone))
        return "";
    phone = phone.Trim();
    if (phone.StartsWith("0"))
        return "0098" + phone.Substring(1);
    return phone;
}
/// <summary>
/// Finds a user by normalized mobile, or adds a bare one. The add goes through the repository, so
/// the Identity fields NormalizedUserName and SecurityStamp are filled by hand. IsActive is left at
/// its default of false.
/// </summary>
private async Task<int> CreateOrReturnUserId(string phone, CancellationToken cancellationToken)
{
    string phoneNumber = NormalizeMobile(phone);

    var user = await _userRepository.Table
        .FirstOrDefaultAsync(p => p.UserName == phoneNumber, cancellationToken);

    if (user == null)
    {
        var newUser = await _userRepository.AddAsync(new Entities.User()   
        {
            UserName = phoneNumber,
            NormalizedUserName = phoneNumber,
            SecurityStamp = Guid.NewGuid().ToString(),
            CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone)
        }, cancellationToken);

        return newUser.Id;
    }
    return user.Id;
}
}
