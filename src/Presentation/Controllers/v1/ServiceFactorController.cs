/*
 * Holds the services and repositories that every part of ServiceFactorController uses, and handles
 * a customer's factors and a worker's acceptance of a request. Each action first finds the
 * caller's User row by comparing the id claim with the key's text. A factor moves through string
 * statuses: "0" when it is created, "2" when a worker accepts it, and "-1" when it is cancelled.
 * ServiceFactorStatus rows record each worker step, and IsTheLast marks the current one. Most
 * failures send a notification carrying the exception text. Every action except
 * AcceptWorkByWorkerAsync then answers with a 400.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Common;
using WebFramework.Api;
using Symero.Apart.Services.Services.ShortMessageService;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Services.ShortLink;
using Symero.Apart.Presentation.Models.UserPayment;
using Symero.Apart.Domain.services;
using RandomString4Net;
using Entities;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Presentation.Models.Services;
using Common.Exceptions;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Domain.Building;
using Swashbuckle.AspNetCore.Annotations;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Services.PushNotification;


namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public partial class ServiceFactorController : BaseController
{
    #region Ctor

    private readonly ISmsSender _smsSender;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IShortLinkService _shortLinkService;
    private readonly IRepository<User> _userRepository;
    /// <summary>
    /// Every timestamp this controller writes comes from converting UtcNow into this zone,
    /// including the fields named CreatedAtUtc, UpdatedAtUtc and DeletedAtUtc, so those fields hold
    /// Tehran local time.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<WorkerSkill> _workerSkillRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<AspNetUserAddress> _userAddressRepository;
    private readonly IRepository<ServiceFactor> _serviceFactorRepository;
    /// <summary>
    /// Holds one status row per step a worker takes on a factor. The row with IsTheLast set is the
    /// current step, and the worker list actions in the other partial files read only that row.
    /// </summary>
    private readonly IRepository<ServiceFactorStatus> _serviceFactorStatusRepository;
    private readonly INotificationService _notificationService;
    private readonly IRepository<WorkerExpertise> _workerExpertiseRepository;
    private readonly IRepository<ServiceFactorItems> _serviceFactorItemsRepository;
    private readonly IPushNotificationService _pushNotificationService;
    public ServiceFactorController(ISmsSender smsSender, IShortLinkService shortLinkService, IRepository<UserPayment> userPaymentRepository, IRepository<User> userRepository, IRepository<WorkerSkill> workerSkillRepository, IRepository<ServiceFactor> serviceFactorRepository, IRepository<AspNetUserAddress> userAddressRepository, IRepository<Building> buildingRepository, IRepository<ServiceFactorStatus> serviceFactorStatusRepository, IRepository<WorkerExpertise> workerExpertiseRepository, INotificationService notificationService, IPushNotificationService pushNotificationService, IRepository<ServiceFactorItems> serviceFactorItemsRepository)
    {
        _smsSender = smsSender;
        _shortLinkService = shortLinkService;
        _userPaymentRepository = userPaymentRepository;
        _userRepository = userRepository;
        _workerSkillRepository = workerSkillRepository;
        _serviceFactorRepository = serviceFactorRepository;
        // FindSystemTimeZoneById throws when the host cannot resolve the id, so in that case the
        // controller cannot be constructed.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        _userAddressRepository = userAddressRepository;
        _buildingRepository = buildingRepository;
        _serviceFactorStatusRepository = serviceFactorStatusRepository;
        _notificationService = notificationService;
        _workerExpertiseRepository = workerExpertiseRepository;
        _pushNotificationService = pushNotificationService;
        _serviceFactorItemsRepository = serviceFactorItemsRepository;
    }

    #endregion

    #region User

    /// <summary>
    /// Returns one of the caller's own factors by tracking id. For status "3" it also returns the
    /// user's and the worker's coordinates.
    /// </summary>
    [HttpGet("User/Factor/{trackingId}")]
    [SwaggerOperation(Summary = "دریافت یکی از فاکتور ها براساس شماره تراکنش")]
    public async Task<IActionResult> GetByIdFactorServiceAsync([FromRoute] string trackingId, CancellationToken cancellationToken)
    {
        string userId = User.Identity.GetUserId();
        User? user =  await _userRepository.TableNoTracking.Where(p => p.Id.ToString() == userId).FirstOrDefaultAsync(cancellationToken);
        if (user == null)
        {
            return BadRequest(Translate.invalid_user_name);
        }

        // Filtering on the caller's UserId as well as the tracking id means another customer's
        // tracking id finds nothing, so the request falls through to Ok(null).
        ServiceFactor? factor = await _serviceFactorRepository.TableNoTracking
           .Include(f=>f.FactorItems)
           .Include(c=>c.Category)
           .Include(c=>c.FactorStatus).ThenInclude(s=>s.Worker)
           .FirstOrDefaultAsync(f=> f.TrackingId == trackingId && f.UserId == user.Id, cancellationToken);
        double? userLat;
        double? userLng;
        double? workerLat;
        double? workerLng;
        // Only a factor in status "3" is wrapped with location data; any other status, or no
        // match, returns the bare factor at the end.
        if (factor != null && factor.Status=="3")
        {
            try
            {
                // A factor with an AddressId takes its location from the user address; otherwise
                // the building found by BuildingId is used. GeoLocation.Y is read as latitude and
                // X as longitude.
                if (factor.AddressId != null)
                {
                    var address = await _userAddressRepository.Table.Where(p=>p.Id==factor.AddressId).FirstOrDefaultAsync();
                    userLat = address?.GeoLocation?.Y;
                    userLng = address?.GeoLocation?.X;
                }
                else
                {
                    var building = await _buildingRepository.Table.Where(p=>p.Id==factor.BuildingId).FirstOrDefaultAsync();
                    userLat = building?.GeoLocation?.Y;
                    userLng = building?.GeoLocation?.X;
                }
                
                // The worker's position is taken from the first status row with status "2", the
                // acceptance step. If no such row exists, both worker values stay null.
                var acceptedStatus = factor.FactorStatus.Where(s=>s.Status=="2").FirstOrDefault();
                workerLat = acceptedStatus?.Latitude;
                workerLng = acceptedStatus?.Longitude;
                
            }
            catch (Exception)
            {
                // Only an exception gives zeros. A missing address, building or status row gives
                // nulls through the ?. chains instead.
                userLat = 0;
                userLng = 0;
                workerLat = 0;
                workerLng = 0;
            }

            var result = new {Factor = factor,
                    TrackUser = new{Lat=userLat,Lng=userLng},
                    TrackWorker = new{Lat=workerLat,Lng=workerLng}
            };
            return Ok(result);
        }
        return Ok(factor);
    }
    /// <summary>
    /// Lists every factor of the caller, together with its items and category, without any status
    /// filter.
    /// </summary>
    [HttpGet("User/ListFactors")]
    [SwaggerOperation(Summary = "دریافت لیست تمامی درخواست ها توسط کاربر")]
    public async Task<IActionResult> GetByUserIdFactorServiceAsync(CancellationToken cancellationToken)
    {
        string userId = User.Identity.GetUserId();
        User? user =  await _userRepository.TableNoTracking.Where(p => p.Id.ToString() == userId).FirstOrDefaultAsync(cancellationToken);
        if (user == null)
        {
            return BadRequest(Translate.invalid_user_name);
        }
        // The user lookup above only matches when the claim equals user.Id as text. So here
        // Convert.ToInt32(userId) yields the same id, for example "42" becomes 42.
        var factors =  await _serviceFactorRepository.TableNoTracking
            .Where(f => f.UserId == Convert.ToInt32(userId))
             .Include(f=>f.FactorItems)
           .Include(c=>c.Category)
            .ToListAsync();
        return Ok(factors);
    }
    /// <summary>
    /// Creates a factor with status "0" and a first items row, and returns the new factor's Id.
    /// </summary>
    [HttpPost("CreateFactor")]
    [SwaggerOperation(Summary = "ایجاد کردن فاکتور توسط کاربر")]
    public async Task<IActionResult> CreateFactorServiceAsync(ServiceFactorCreate factor,CancellationToken cancellationToken)
    {
        try
        {
            string userId = User.Identity.GetUserId();

            User? user =  await _userRepository.TableNoTracking.Where(p => p.Id.ToString() == userId).FirstOrDefaultAsync(cancellationToken);
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }
            // The request's CategoryId must be an existing WorkerSkill id; otherwise the action
            // answers 400 before anything is written.
            WorkerSkill? expertSkill = await _workerSkillRepository.TableNoTracking.Where(e => e.Id == factor.CategoryId).FirstOrDefaultAsync(cancellationToken);
            if (expertSkill == null)
            {
                return BadRequest(Translate.invalid_expert_skill_id);
            }

            Guid? addressId = null;
            Guid? buildingId = null;
            // The one AddressId value is looked up both as a user address and as a building. A
            // user address wins when both match, the building is used when only it matches, and a
            // 400 is returned when neither matches.
            AspNetUserAddress? userAddress = await _userAddressRepository.Table.Where(p=>p.Id==factor.AddressId).FirstOrDefaultAsync();
            Building? building = await _buildingRepository.Table.Where(p=>p.Id==factor.AddressId).FirstOrDefaultAsync();
            if (userAddress != null)
            {
                addressId=userAddress.Id;
            }
            else if (building != null)
            {
                buildingId=building.Id;
            }
            else
            {
                 return BadRequest("هیچ آدرسی یافت نشد؛ نه آدرس کاربر و نه آدرس ساختمان.");
            }

            string trackingId;
            bool exists;

            // Draws 10 random uppercase letters and repeats until no stored factor has that
            // tracking id, so a new factor gets a tracking id not present when checked.
            do
            {
                trackingId = RandomString.GetString(Types.ALPHABET_UPPERCASE, 10);
        
                exists = await _serviceFactorRepository.TableNoTracking
                    .AnyAsync(f => f.TrackingId == trackingId, cancellationToken);

            } while (exists);
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);

            try
            {
                
                // The factor starts in status "0" with exactly one items row flagged IsLast.
                // UpdateFactorServiceAsync relies on that flag to find the row it retires.
                ServiceFactor serviceFactor = new ServiceFactor()
                {
                    TrackingId = trackingId,
                    UserId = Int32.Parse(userId),
                    CategoryId = factor.CategoryId,
                    AddressId = addressId,
                    BuildingId = buildingId,
                    Coupon = factor.Coupon,
                    Description = factor.Description,
                    Details = factor.Details,
                    TotalOriginal = factor.TotalOriginal,
                    TotalFinal = factor.TotalFinal,
                    Status = "0",
                    CreatedAtUtc = iranTime,
                    UpdatedAtUtc = iranTime,
                    IsDeleted = false,
                    DeletedAtUtc = null,
                    FactorItems =new List<ServiceFactorItems>()
                    {
                        new ServiceFactorItems()
                        {
                            Items = factor.Items,
                            IsLast = true,
                            CreatedAtUtc = iranTime,
                            IsDeleted = false,
                        }
                    },

                };
                var addedFactor = await _serviceFactorRepository.AddAsync(serviceFactor, cancellationToken);
                return Ok(addedFactor.Id);
            }
            catch (DbUpdateException ex)
            {
                // A database write error returns only the inner exception's message, which is null
                // when there is none, and it bypasses the notification in the outer catch.
                return BadRequest(ex.InnerException?.Message);
            }
        }
        catch (Exception ex)
        {
            // Any other failure sends the exception text through the notification service and then
            // answers 400 with the message.
            await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Replaces a factor's totals and items; both the owner and a worker linked to it may call it.
    /// </summary>
    [HttpPut("UpdateFactor/{id}")]
    [SwaggerOperation(Summary = "ابدیت فاکتور توسط متخصص یا کاربر")]
    public async Task<IActionResult> UpdateFactorServiceAsync([FromRoute] Guid id,ServiceFactorCreate factor,CancellationToken cancellationToken)
    {
        try
        {
            string userId = User.Identity.GetUserId();

            User? user =await _userRepository.TableNoTracking.Where(p => p.Id.ToString() == userId).FirstOrDefaultAsync(cancellationToken);
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }
            
            ServiceFactor? oldFactor =  await _serviceFactorRepository.TableNoTracking.FirstOrDefaultAsync(f => f.Id == id,cancellationToken);
            if (oldFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);
            // A caller who is not the owner is accepted if any status row for this factor, current
            // or past, belongs to a worker with the caller's user id.
            if (oldFactor.UserId != user.Id)
            {
                bool isFactorWorker = await _serviceFactorStatusRepository.TableNoTracking
                    .AnyAsync(s => s.FactorId == oldFactor.Id && s.Worker.UserId == user.Id, cancellationToken);
                if (!isFactorWorker)
                    throw new BadRequestException(Translate.invalid_factor_id);
            }
            // The category and address in the request are only validated here. The saved factor
            // below keeps the stored category, address and building.
            WorkerSkill? expertSkill = await _workerSkillRepository.TableNoTracking.Where(e=>e.Id==factor.CategoryId).FirstOrDefaultAsync(cancellationToken);
            if (expertSkill == null)
            {
                return BadRequest(Translate.invalid_expert_skill_id);
            }
            
            AspNetUserAddress? userAddress = await _userAddressRepository.TableNoTracking.Where(p=>p.Id == factor.AddressId).FirstOrDefaultAsync();
            Building? building =await _buildingRepository.TableNoTracking.Where(p=>p.Id == factor.AddressId).FirstOrDefaultAsync();
            if (userAddress == null && building == null)
                throw new BadRequestException(Translate.invalid_address_id);
            
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // Builds a full replacement with the same Id. All fields come from the stored factor
            // except TotalOriginal, TotalFinal, UpdatedAtUtc and a new IsLast items row.
            ServiceFactor? serviceFactor = new ServiceFactor()
            {
                Id= oldFactor.Id,
                TrackingId = oldFactor.TrackingId,
                UserId = oldFactor.UserId,
                CategoryId = oldFactor.CategoryId,
                AddressId = oldFactor.AddressId,
                BuildingId = oldFactor.BuildingId,
                Coupon = oldFactor.Coupon,
                Description = oldFactor.Description,
                Details = oldFactor.Details,
                CreatedAtUtc = oldFactor.CreatedAtUtc,
                UpdatedAtUtc = iranTime,
                IsDeleted = false,
                Status = oldFactor.Status,
                DeletedAtUtc = null,
                TotalOriginal=factor.TotalOriginal,
                TotalFinal=factor.TotalFinal,
                FactorItems = new List<ServiceFactorItems>()
                    {
                        new ServiceFactorItems()
                        {
                            Items = factor.Items,
                            IsLast = true,
                            CreatedAtUtc = iranTime,
                            IsDeleted = false,
                        }
                    },
            };
            try
            {
            
                // The current IsLast items row is retired first, so after both updates exactly one
                // row is flagged IsLast. If no flagged row exists, lastItem is null, the next line
                // throws, and the outer catch answers 400.
                var lastItem = await _serviceFactorItemsRepository.Table.Where(s => s.FactorId == oldFactor.Id && s.IsLast == true).FirstOrDefaultAsync();
                lastItem.IsDeleted = true;
                lastItem.IsLast = false;
                lastItem.DeletedAtUtc = iranTime;
                await _serviceFactorItemsRepository.UpdateAsync(lastItem, cancellationToken);
                await _serviceFactorRepository.UpdateAsync(serviceFactor, cancellationToken);
                return Ok(oldFactor.Id);
            }
            catch (DbUpdateException ex)
            {
                return BadRequest(ex.InnerException?.Message);
            }
        }
        catch (Exception ex)
        {
            await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
            return BadRequest(ex.Message);
        }
    }
    /// <summary>
    /// Soft-cancels one of the caller's own factors. Only the owner can reach it, because the query
    /// filters on UserId.
    /// </summary>
    [HttpDelete("CancelFactor/{id}")]
    [SwaggerOperation(Summary = "حذف کردن فاکتور توسط کاربرتا قبل از تایید کردن توسط متخصص")]
    public async Task<IActionResult> CancleFactorServiceAsync([FromRoute] Guid id,CancellationToken cancellationToken)
    {
        try
        {
            string userId = User.Identity.GetUserId();

            User? user =  await _userRepository.TableNoTracking.Where(p => p.Id.ToString() == userId).FirstOrDefaultAsync(cancellationToken);
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }

            ServiceFactor? oldFactor =
                await _serviceFactorRepository.TableNoTracking
                    .Include(s=>s.FactorItems)
                    .FirstOrDefaultAsync(
                    f => f.Id == id && f.UserId == user.Id,
                    cancellationToken);
            if (oldFactor == null)
                throw new BadRequestException(Translate.invalid_factor_id);
             // Only statuses "3" and "4" are refused. Every other status, including an already
             // cancelled "-1", goes through.
             if (oldFactor.Status=="3" || oldFactor.Status=="4")
            {
                throw new BadRequestException("امکان حذف یا کنسل کردن فاکتور وجود ندارد");
            }
            DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            oldFactor.Status = "-1";
            oldFactor.UpdatedAtUtc = iranTime;
            oldFactor.IsDeleted = true;
            oldFactor.DeletedAtUtc = iranTime;
            // The newest items row by CreatedAtUtc is marked deleted. A factor with no items rows
            // makes FirstOrDefault return null, so this line throws and the catch answers 400.
            oldFactor.FactorItems.OrderByDescending(s=>s.CreatedAtUtc).FirstOrDefault().IsDeleted=true;
            oldFactor.FactorItems.OrderByDescending(s=>s.CreatedAtUtc).FirstOrDefault().DeletedAtUtc=iranTime;
            await _serviceFactorRepository.UpdateAsync(oldFactor, cancellationToken);
            return Ok(oldFactor.Id);
        }
        catch (Exception ex)
        {
            await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
            return BadRequest(ex.Message);
        }
    }
    #endregion

    #region Worker


    /// <summary>
    /// Moves a factor from status "1" to "2" for the signed-in worker and notifies the owner. It
    /// returns no body on success, and on failure the exception is rethrown rather than turned into
    /// a 400.
    /// </summary>
    [HttpPost("Worker/AcceptRequest/{factorId}")]
    [SwaggerOperation(Summary = "تایید یکی از درخواست ها توسط متخصص و نمایش برای کاربر - 2")]
    public async Task AcceptWorkByWorkerAsync([FromRoute]Guid factorId, CancellationToken cancellationToken)
    {
        try
        {
            string userId = User.Identity.GetUserId();

            User? user =  await _userRepository.TableNoTracking.Where(usr=>usr.Id.ToString()==userId).FirstOrDefaultAsync(cancellationToken);
            if (user == null)
            {
                throw new BadRequestException(Translate.user_restrictions);
            }

            // The worker's current status row for this factor must be "1". Any other current
            // status, or a row that belongs to another worker, throws.
            ServiceFactorStatus? factorStatus = await _serviceFactorStatusRepository.Table
                .Include(p=>p.Worker).Where(f => f.FactorId == factorId && f.Status == "1" && f.IsTheLast==true).Where(f=>f.Worker.UserId==user.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (factorStatus == null)
            {
                throw new BadRequestException(Translate.invalid_factor_status);
            }

            // The old row is saved as no longer current before a new current row is written.
            factorStatus.IsTheLast = false;

            await _serviceFactorStatusRepository.UpdateAsync(factorStatus, cancellationToken);


            ServiceFactor? factor = await _serviceFactorRepository.Table
                .Include(f=>f.Category)
                .Where(f => f.Id == factorId)
                .OrderByDescending(f => f.UpdatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken);
            // factorStatus is already known to be non-null here, so the else branch is reached
            // only when the factor itself is missing.
            if (factor!= null && factorStatus != null)
            {
                factorStatus.Status = "2";
                // The loaded row object is reused as the new step. Its Id is cleared and it is
                // marked current with status "2", while its FactorId, Worker and other values
                // carry over from the status "1" row.
                factorStatus.Id = Guid.Empty;
                factorStatus.CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
                factorStatus.IsTheLast = true;
                await _serviceFactorStatusRepository.AddAsync(factorStatus, cancellationToken);
                // The factor's own status mirrors the new step, so GetByIdFactorServiceAsync and
                // the cancel rule see "2".
                factor.Status = "2";
                await _serviceFactorRepository.UpdateAsync(factor, cancellationToken);
            }
            else
            {
                throw new BadRequestException(Translate.invalid_factor_id);
            }
            // The worker's name comes from the Worker navigation loaded by the Include on the
            // status query.
            string workerName = factorStatus.Worker.FirstName + " " + factorStatus.Worker.LastName;
            string userText = $" فاکتور شما در زمینه {factor.Category.Name} توسط متخصص {workerName} تایید شد .";
            string userTitle = "قبول درخواست توسط متخصص";
            // The owner gets a push message first and then a stored notification with the same
            // title and text.
            await _pushNotificationService.SendNotificationToUserAsync(factor.UserId,userTitle,userText);
            await _notificationService.CreateNotificationAsync(factor.UserId, userTitle, userText);
        }
        catch(Exception ex)
        {
             // The error notification is created and the same exception is rethrown, so the
             // response is left to the pipeline.
             await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
             throw;
        }
    }

    #endregion
}
