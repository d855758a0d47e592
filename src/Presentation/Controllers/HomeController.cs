/*
 * Serves an admin dashboard and a package list from repositories injected through the constructor.
 * Index runs thirteen count queries one after another, each awaited before the next starts,
 * covering buildings, users, sent SMS and workers. It puts the numbers into a string-keyed
 * dictionary on ViewBag and renders a view by its full path. The packages action loads every
 * package row and hands the list to its view as the model. A session filter applied to the whole
 * class runs before each action.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Package;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Services;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Domain.Worker;
using Symero.Apart.WebInfra.Filters;
using Entities;

namespace Symero.Apart.Presentation.Controllers;

/// <summary>
/// SessionCheckFilter is resolved from dependency injection, so it must be registered as a service.
/// </summary>
[ServiceFilter(typeof(SessionCheckFilter))]
public class HomeController : Controller
{
    /// <summary>
    /// Every repository field is set once in the constructor and only read afterwards; Index reads
    /// the building, user, SMS and worker repositories, and packages reads the package repository.
    /// </summary>
    private readonly IRepository<Workers> _workerRepository;
    private readonly IRepository<Domain.Building.Building> _buildingRepository;
    private readonly IRepository<SendSms> _sendSmsRepository;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<Domain.Package.Packages> _packageRepository;
    private readonly IRepository<BuildingManager> _buildingManagerRepository;
    private readonly IRepository<ServiceRequestForUser> _serviceRequestForUserRepository;

    /// <summary>
    /// The container supplies the arguments by type, so the parameter order, which differs from the
    /// field order, has no effect on which field gets which repository.
    /// </summary>
    public HomeController(IRepository<Domain.Building.Building> buildingRepository,
        IRepository<SendSms> sendSmsRepository,
        IRepository<User> userRepository,
        IRepository<UserPayment> userPaymentRepository,
        IRepository<Workers> workerRepository,
        IRepository<Unit> unitRepository,
        IRepository<Domain.Package.Packages> packageRepository,
        IRepository<BuildingManager> buildingManagerRepository,
        IRepository<ServiceRequestForUser> serviceRequestForUserRepository)

    {
        _workerRepository = workerRepository;
        _buildingRepository = buildingRepository;
        _sendSmsRepository = sendSmsRepository;
        _userRepository = userRepository;
        _userPaymentRepository = userPaymentRepository;
        _unitRepository = unitRepository;
        _packageRepository = packageRepository;
        _buildingManagerRepository = buildingManagerRepository;
        _serviceRequestForUserRepository = serviceRequestForUserRepository;
        }

    /// <summary>
    /// Builds the dashboard counts of buildings, users, SMS and workers.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        // All day boundaries use UTC midnight, so "today" follows UTC rather than local time.
        DateTime today = DateTime.UtcNow.Date;
        // For a request at 15:30 UTC, today and todayStart are 00:00 of that day, yesterdayStart
        // is 00:00 of the day before, and tomorrowStart is 00:00 of the day after.
        DateTime yesterdayStart = today.AddDays(-1);
        // Equal to today; both names refer to the same midnight.
        DateTime todayStart = DateTime.UtcNow.Date;
        DateTime tomorrowStart = todayStart.AddDays(1);

        // Soft-deleted rows are left out by the IsDeleted flag, and CountAsync returns the count
        // from the database without loading any entities.
        int totalBuilding = await _buildingRepository.TableNoTracking
            .Where(e => !e.IsDeleted)
            .CountAsync();
        // Half-open range: a record at exactly tomorrow's midnight falls on the next day.
        int todayBuilding = await _buildingRepository.TableNoTracking
            .Where(e => !e.IsDeleted && e.CreatedAtUtc >= todayStart && e.CreatedAtUtc < tomorrowStart)
            .CountAsync();

        // The yesterday range stops just before todayStart, so a row can fall in today's count or
        // yesterday's count but never in both.
        int yesterdayBuilding = await _buildingRepository.TableNoTracking
            .Where(e => !e.IsDeleted && e.CreatedAtUtc >= yesterdayStart && e.CreatedAtUtc < todayStart)
            .CountAsync();

        // User counts use the same three filters as building counts: all non-deleted rows, then
        // today's window, then yesterday's window.
        int totalUser = await _userRepository.TableNoTracking
            .Where(e => !e.IsDeleted)
            .CountAsync();
        int todayUser = await _userRepository.TableNoTracking
            .Where(e => !e.IsDeleted && e.CreatedAtUtc >= todayStart && e.CreatedAtUtc < tomorrowStart)
            .CountAsync();

        int yesterdayUser = await _userRepository.TableNoTracking
            .Where(e => !e.IsDeleted && e.CreatedAtUtc >= yesterdayStart && e.CreatedAtUtc < todayStart)
            .CountAsync();

        // sms

        int sms_total = await _sendSmsRepository.TableNoTracking
            .CountAsync();
        // The SMS queries apply no IsDeleted filter, so the total and the daily counts include
        // every stored SMS row.
        int sms_today = await _sendSmsRepository.TableNoTracking
            .Where(e => e.CreatedAtUtc >= todayStart && e.CreatedAtUtc < tomorrowStart)
            .CountAsync();

        int sms_yesterday = await _sendSmsRepository.TableNoTracking
            .Where(e => e.CreatedAtUtc >= yesterdayStart && e.CreatedAtUtc < todayStart)
            .CountAsync();

        // The total includes non-deleted workers of any status, so a worker whose Status is not 0,
        // 1 or 2 adds to the total but to none of the three status counts.
        int worker_total = await _workerRepository.TableNoTracking
            .Where(p => !p.IsDeleted)
            .CountAsync();

        // Status 0, 1 and 2 are shown as pending, accepted and rejected respectively.
        int worker_pending = await _workerRepository.TableNoTracking
            .Where(p => p.Status == 0 && !p.IsDeleted)
            .CountAsync();

        int worker_accepted = await _workerRepository.TableNoTracking
            .Where(p => p.Status == 1 && !p.IsDeleted)
            .CountAsync();

        int worker_rejected = await _workerRepository.TableNoTracking
            .Where(p => p.Status == 2 && !p.IsDeleted)
            .CountAsync();
        // The view reads these figures by key, so renaming a key breaks the view.
        ViewBag.Stats = new Dictionary<string, int>
        {
            { "totalBuilding", totalBuilding },
            { "todayBuilding", todayBuilding },
            { "yesterdayBuilding", yesterdayBuilding },
            { "totalUser", totalUser },
             { "todayUser", todayUser },
            { "yesterdayUser", yesterdayUser },
            { "workerTotal", worker_total },
            { "workerPending", worker_pending },
            { "workerAccepted", worker_accepted },
            { "workerRejected", worker_rejected },
            { "totalSms", sms_total },
            { "todaySms", sms_today },
            { "yesterdaySms", sms_yesterday },
        };
        // Giving the full view path means the view is found by that path and not from the action
        // name.
        return View("~/Views/Home/Index.cshtml");

    }
    /// <summary>
    /// Lists every package, newest first, with no deletion filter.
    /// </summary>
    [HttpGet("home/packages")]
    public async Task<IActionResult> packages()
    {
        // Uses the tracking Table, unlike the dashboard queries, which use TableNoTracking.
        var packages = await _packageRepository.Table
            .OrderByDescending(i => i.CreatedAtUtc)
            .ToListAsync();
        // The list is passed as the model and is empty, not null, when no packages exist.
        return View("~/Views/Home/Package/Packages.cshtml", packages);

    }

}
