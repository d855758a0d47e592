/*
 * Serves the admin pages that list users in several groups, show one user's details, and
 * soft-delete a user. The groups are all users, deleted users, building managers, residents or
 * owners, and users with no building link. Each read action queries the injected repositories and
 * projects rows into view models. It then puts the results into ViewBag entries and renders a
 * fixed Razor view path. The actions share no state beyond the repositories and can be called in
 * any order. Deletion only marks the user row, and it is refused while the user still has any
 * building manager row.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Presentation.EndUser.Services.Wallet;
using Symero.Apart.Presentation.Models.Building;
using Symero.Apart.Presentation.Models.Users;
using Symero.Apart.Presentation.Models.UserPayment;

namespace Symero.Apart.Presentation.Controllers.Home;

public class UserController : Controller
{
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IWalletService _walletService;
    private readonly IRepository<SendSms> _sendSmsRepository;
    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<CustomBuildingUnitsChargeInfo> _customBuildingUnitsChargeInfoRepository;
    private readonly IRepository<BuildingChargeInfo> _buildingChargeInfoRepository;
    private readonly IRepository<Entities.User> _userRepository;
    private readonly IRepository<BuildingManager> _buildingManagerRepository;
    private readonly IRepository<UnitResident> _unitResidentRepository;
    private readonly IRepository<UnitOwner> _unitOwnerRepository;

    public UserController(IWalletService walletService
        , IRepository<SendSms> sendSmsRepository
        , IRepository<Unit> unitRepository
        , IRepository<Entities.User> userRepository
        , IRepository<UserPayment> userPaymentRepository
        , IRepository<BuildingManager> buildingManagerRepository
        , IRepository<BuildingChargeInfo> buildingChargeInfoRepository
        , IRepository<CustomBuildingUnitsChargeInfo> customBuildingUnitsChargeInfoRepository
        , IRepository<UnitResident> unitResidentRepository
        , IRepository<UnitOwner> unitOwnerRepository)
    {
        _walletService = walletService;
        _sendSmsRepository = sendSmsRepository;
        _unitRepository = unitRepository;
        _userRepository = userRepository;
        _userPaymentRepository = userPaymentRepository;
        _buildingManagerRepository = buildingManagerRepository;
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _customBuildingUnitsChargeInfoRepository = customBuildingUnitsChargeInfoRepository;
        _unitResidentRepository = unitResidentRepository;
        _unitOwnerRepository = unitOwnerRepository;
    }

    #region user_list

    /// <summary>
    /// Pages all users, newest first: page 3 with pageSize 10 skips 20 rows and takes 10, and 23
    /// users with pageSize 10 gives Math.Ceiling(2.3) = 3 total pages.
    /// </summary>
    [HttpGet("home/users")]
    public async Task<IActionResult> Users(int page = 1, int pageSize = 10)
    {
        try
        {
            // The group join collects every manager row for the user into managerBuildings, so a
            // user who manages nothing still appears, with TotalBuildings 0.
            var query = (from user in _userRepository.TableNoTracking
                    join manager in _buildingManagerRepository.TableNoTracking on user.Id equals manager.UserId into
                        managerBuildings
                    orderby user.CreatedAtUtc descending
                    select new ListUserPanelAdmin()
                    {
                        Id = user.Id,
                        ImagePersonal = user.ProfilePicture,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        Email = user.Email,
                        UserName = user.UserName,
                        CreatedAtUtc = user.CreatedAtUtc,
                        UpdatedAtUtc = user.UpdatedAtUtc,
                        LastLoginAtUtc = user.LastLoginAtUtc,
                        TotalBuildings = managerBuildings.Count(),
                    });

            // The count runs on the unpaged query, so TotalCount and TotalPages cover all users
            // and not just the current page; counting and paging are two separate database round
            // trips.
            var totalCount = await query.CountAsync();
            var list_users = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

            ViewBag.TotalCount = totalCount;
            ViewBag.CurrentPage = page;
            ViewBag.PageSize = pageSize;
            ViewBag.TotalPages = (int)Math.Ceiling((double)totalCount / pageSize);
            ViewBag.list_users = list_users;

            return View("~/Views/Home/User/Users.cshtml");
        }
        catch (Exception ex)
        {
            // Any exception is returned as a 200 response whose body is the exception message,
            // instead of the view.
            return Ok(ex.Message);
        }
    }

    [HttpGet("home/users/deleted")]
    public async Task<IActionResult> getListDeleteUser()
    {
        // IgnoreQueryFilters turns off the EF Core global query filters for this query, so rows
        // already marked IsDeleted can be read; the Where then keeps only those rows.
        List<Entities.User> list_users_deleted = await _userRepository.TableNoTracking.IgnoreQueryFilters()
            .Where(p => p.IsDeleted).ToListAsync();

        ViewBag.list_users_deleted = list_users_deleted;

        return View("~/Views/Home/User/delete_list.cshtml");
    }

    [HttpGet("home/users/building/manager")]
    public async Task<IActionResult> getListBuildingManager()
    {
        try
        {
            // دیکشنری تعداد ساختمان هر کاربر
            var userBuildingCounts = await _buildingManagerRepository.TableNoTracking
                .Where(p => p.IsDeleted == false)
                .GroupBy(p => p.UserId)
                .Select(g => new { UserId = g.Key, BuildingCount = g.Count() })
                .ToDictionaryAsync(g => g.UserId, g => g.BuildingCount);

            // Builds one entry per non-deleted manager row. A user managing two buildings
            // therefore yields two entries, each with TotalBuildings 2 from the dictionary built
            // above. The dictionary lookup sits in the final projection, which EF Core evaluates
            // on the client after reading the rows.
            IQueryable<ListUserPanelAdmin> list_users_building_manager =
                _buildingManagerRepository.Table.Include(p => p.User).Where(p => p.IsDeleted == false).Select(e =>
                    new ListUserPanelAdmin()
                    {
                        Id = e.User!.Id,
                        ImagePersonal = e.User.ProfilePicture,
                        FirstName = e.User.FirstName,
                        LastName = e.User.LastName,
                        Email = e.User.Email,
                        UserName = e.User.UserName,
                        CreatedAtUtc = e.User.CreatedAtUtc,
                        UpdatedAtUtc = e.User.UpdatedAtUtc,
                        LastLoginAtUtc = e.User.LastLoginAtUtc,
                        TotalBuildings = userBuildingCounts.ContainsKey(e.User.Id)
                            ? userBuildingCounts[e.User.Id]
                            : 0
                    });

            // Orders by the projected CreatedAtUtc, which is the user's creation time and not the
            // manager row's.
            var list_users_building_manager_result =
                await list_users_building_manager.OrderByDescending(e => e.CreatedAtUtc).ToListAsync();

            ViewBag.list_users_building_manager = list_users_building_manager_result;

            return View("~/Views/Home/User/BuildingManager.cshtml");
        }
        catch (Exception ex)
        {
            return Ok(ex.Message);
        }
    }

    [HttpGet("home/users/building/residents")]
    public async Task<IActionResult> getListBuildingResident()
    {
        // دریافت شناسه کاربرانی که ساکن یا مالک هستند
        var residentUserIds = await _unitResidentRepository.TableNoTracking
            .Where(ur => ur.IsDeleted == false)
            .Select(ur => ur.UserId)
            .ToListAsync();

        // Owner ids are loaded separately from resident ids, so a user who is only an owner is
        // still listed.
        var ownerUserIds = await _unitOwnerRepository.TableNoTracking
            .Where(uo => uo.IsDeleted == false)
            .Select(uo => uo.UserId)
            .ToListAsync();

        // فقط کاربرانی که در جدول کاربران وجود دارند و ساکن یا مالک هستند
        var validUserIds = residentUserIds.Union(ownerUserIds);
        // The Union drops duplicate ids: residents [4, 7] and owners [7, 9] give {4, 7, 9}. The
        // in-memory set is sent into the query as an IN list, and soft-deleted users are excluded
        // even if their resident or owner rows are active.
        var list_users_building_resident = _userRepository.Table.Where(p => !p.IsDeleted && validUserIds.Contains(p.Id))
            .Select(e => new ListUserPanelAdmin()
            {
                Id = e.Id,
                ImagePersonal = e.ProfilePicture,
                FirstName = e.FirstName,
                LastName = e.LastName,
                Email = e.Email,
                UserName = e.UserName,
                CreatedAtUtc = e.CreatedAtUtc,
                UpdatedAtUtc = e.UpdatedAtUtc,
                LastLoginAtUtc = e.LastLoginAtUtc,
            });
        var list_users_building_resident_orderByDescending = await list_users_building_resident
            .OrderByDescending(e => e.CreatedAtUtc).ToListAsync();

        ViewBag.list_users_building_resident = list_users_building_resident_orderByDescending;

        return View("~/Views/Home/User/BuildingResident.cshtml");
    }

    /// <summary>
    /// Lists users who have no active manager, resident or owner row, newest first.
    /// </summary>
    [HttpGet("home/users/new")]
    public async Task<IActionResult> getListNewUSer()
    {
        // دریافت شناسه کاربران داخل ساختمان‌ها
        var buildingUserIds = await _buildingManagerRepository.TableNoTracking
            .Where(ur => ur.IsDeleted == false)
            .Select(ur => ur.UserId)
            .ToListAsync();

        var residentUserIds = await _unitResidentRepository.TableNoTracking
            .Where(ur => ur.IsDeleted == false)
            .Select(ur => ur.UserId)
            .ToListAsync();

        var ownerUserIds = await _unitOwnerRepository.TableNoTracking
            .Where(uo => uo.IsDeleted == false)
            .Select(uo => uo.UserId)
            .ToListAsync();

        // فقط کاربرانی که داخل ساختمان، ساکن، یا مالک نیستند
        var excludedUserIds = residentUserIds.Union(ownerUserIds).Union(buildingUserIds);
        // The negated Contains becomes a NOT IN over the combined ids. A user who only owns a unit
        // is excluded, and so is a user who only manages a building.
        var list_users_building_new_user = _userRepository.Table
            .Where(p => !p.IsDeleted && !excludedUserIds.Contains(p.Id))
            .Select(e => new ListUserPanelAdmin()
            {
                Id = e.Id,
                ImagePersonal = e.ProfilePicture,
                FirstName = e.FirstName,
                LastName = e.LastName,
                Email = e.Email,
                UserName = e.UserName,
                CreatedAtUtc = e.CreatedAtUtc,
                UpdatedAtUtc = e.UpdatedAtUtc,
                LastLoginAtUtc = e.LastLoginAtUtc,
            });
        var list_users_building_new_user_orderByDescending = await list_users_building_new_user
            .OrderByDescending(e => e.CreatedAtUtc).ToListAsync();

        ViewBag.list_users_new_user = list_users_building_new_user_orderByDescending;

        return View("~/Views/Home/User/NewUser.cshtml");
    }

    /// <summary>
    /// Gathers the user's profile, managed buildings, payments and wallet balance into ViewBag
    /// entries for the details view.
    /// </summary>
    [HttpGet("home/users/{id}/show")]
    public async Task<IActionResult> userDetails(int id, CancellationToken cancellationToken)
    {
        // Loaded without tracking because the user is only displayed here.
        var user = await _userRepository.TableNoTracking.Where(p => p.Id == id).FirstOrDefaultAsync();
        // Lists only the buildings from the user's non-deleted manager rows, with the city and
        // province names taken from the building.
        var query_buildings = _buildingManagerRepository.Table.Include(e => e.Building).Include(e => e.User)
            .Include(e => e.Building.City).Include(e => e.Building.Province)
            .Where(e => e.IsDeleted == false).Where(e => e.UserId == id).Select(e => new AdminListBuildingInfo
            {
                BuildingId = e.BuildingId,
                BuildingName = e.Building.Name,
                FullName = e.User.FirstName + " " + e.User.LastName,
                MobileManager = e.User.UserName.Replace("0098", "0"),
                CityName = e.Building.City.Name,
                ProvinceName = e.Building.Province.Name,
                CountUnit = e.Building.UnitsCount,
                CreatedAtUtc = e.CreatedAtUtc,
            });

        var list_buildings = await query_buildings.ToListAsync();

        // Takes the user's non-deleted payments in database order, with no sorting applied.
        var query_payments = _userPaymentRepository.Table.Where(e => e.IsDeleted == false).Where(e => e.UserId == id)
            .Select(e => new AdminListPaymentInfo()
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
            });

        var list_payment = await query_payments.ToListAsync();

        // The balance comes from the wallet service, keyed by the id of the user loaded above.
        var wallet_credit = await _walletService.GetWalletUserBalanceAsync(user!.Id);

        // These ViewBag keys are the names the details view reads, so renaming one here requires
        // the same change in the view.
        ViewBag.profileUser = user;
        ViewBag.list_building = list_buildings;
        ViewBag.list_payment = list_payment;
        ViewBag.wallet_credit = wallet_credit;

        return View("~/Views/Home/User/Show.cshtml");
    }

    /// <summary>
    /// Soft-deletes a user. Both a refusal and a success return 200 OK, so the client tells them
    /// apart only by the message text.
    /// </summary>
    [HttpDelete("home/users/{id}")]
    public async Task<IActionResult> DeleteUser(int id, CancellationToken cancellationToken)
    {
        // Every manager row for the user is loaded; the list is used only to test whether any
        // exist.
        var buildings = await _buildingManagerRepository.Table.Where(e => e.UserId == id)
            .OrderByDescending(i => i.CreatedAtUtc).ToListAsync();

        // Any manager row blocks the deletion; the response asks for the buildings to be removed
        // first and the user is left unchanged.
        if (buildings.Count > 0)
            return Ok(new { message = "این کاربر دارای تعدادی ساختمان می‌باشد. لطفا ابتدا آنها را حذف کنید." });

        // Read through the tracked Table because the entity is modified and saved below.
        var user = await _userRepository.Table.FirstOrDefaultAsync(c => c.Id == id);
        // The row is kept and only flagged with a UTC deletion time, which is why it later shows
        // up in the deleted-users list that bypasses the query filters.
        user!.IsDeleted = true;
        user!.DeletedAtUtc = DateTime.UtcNow;

        // UpdateAsync persists the flag and timestamp before the success message is returned.
        await _userRepository.UpdateAsync(user!, cancellationToken);
        return Ok(new { message = "کاربر با موفقیت حذف شد." });
    }

    #endregion
}
