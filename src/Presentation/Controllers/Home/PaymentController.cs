/*
 * Serves accounting pages and payment deletions. Four list actions read UserPayment rows that are
 * not soft-deleted and keep one kind of payment, chosen by which link is set: charge, extra cost,
 * order or transfer. Each sorts newest first, projects into AdminListAccountingPayments and hands
 * the list to a Razor view through ViewBag. The wallet page joins active building managers with
 * users and buildings, then asks the wallet service for each balance. The delete actions remove
 * payments either in bulk per building or one at a time, together with the matching internal
 * payment.
 */
using Microsoft.AspNetCore;
using Symero.Apart.Presentation.EndUser.Services;
using Symero.Apart.Presentation.EndUser.Services.Wallet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Utility;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.Models.AdminVM;
using Symero.Apart.Domain;
using Symero.Apart.Presentation.Models.Payment;

namespace Symero.Apart.Presentation.Controllers.Home;

public class PaymentController : Controller
{
    private readonly IWalletService _walletService;

    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<Entities.User> _userRepository;

    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<InternalPayment> _internalPaymentRepository;
    private readonly IRepository<BuildingManager> _buildingManagerRepository;

    /// <summary>
    /// Looked up once per controller instance and used to stamp DeletedAtUtc in Tehran local time,
    /// as the context does for creation times.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;

    public PaymentController(IWalletService walletService, IRepository<Unit> unitRepository, IRepository<Entities.User> userRepository, IRepository<Building> buildingRepository, IRepository<UserPayment> userPaymentRepository, IRepository<InternalPayment> internalPaymentRepository, IRepository<BuildingManager> buildingManagerRepository)
    {
        _walletService = walletService;
        _userRepository = userRepository;
        _unitRepository = unitRepository;
        _buildingRepository = buildingRepository;
        _userPaymentRepository = userPaymentRepository;
        _internalPaymentRepository = internalPaymentRepository;
        _buildingManagerRepository = buildingManagerRepository;
        // Throws during construction if the system time zone data has no Asia/Tehran entry.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    /// <summary>
    /// Each action's route attribute gives it an absolute path, independent of the controller name.
    /// </summary>
    [HttpGet("home/accounting/building/charges")]
    public async Task<IActionResult> getListPaymentCharges()
    {
        // The Select is translated to SQL, so the Include calls have no effect on the result; the
        // joins come from the navigations used inside the projection, e.User among them, even
        // though it is not included.
        List<AdminListAccountingPayments> list_payment_charges = await _userPaymentRepository.Table
            .Include(e => e.building)
            .Include(e => e.Unit)
            .Include(e => e.BuildingChargeInfo)
            .Where(e => e.IsDeleted == false)
            .Where(e => e.BuildingChargeInfoId != null)
            .OrderByDescending(i => i.CreatedAtUtc)
            .Select(e => new AdminListAccountingPayments
            {
                Title = e.BuildingChargeInfo.Title,
                BuildingId = e.BuildingId,
                FullName = e.User.FirstName + " " + e.User.LastName,
                BuildingName = e.building.Name,
                Amount = e.Amount,
                IsPaid = e.IsPaid,
                UserPaymentType = e.UserPaymentType,
                ChargeShareType = e.BuildingChargeInfo.ChargeShareType,
                PaymentAtUtc = e.PaymentAtUtc,
                CreatedAtUtc = e.CreatedAtUtc,
            })
            .ToListAsync();

        // The list travels through ViewBag rather than a typed model, so the view must read this
        // same key.
        ViewBag.list_payment_charges = list_payment_charges;

        // An explicit view path, so the view file need not match the action name.
        return View("~/Views/Home/Payment/Charges.cshtml");
    }

    [HttpGet("home/accounting/building/extracost")]
    public async Task<IActionResult> getListPaymentExtraCost()
    {
        // Same shape as the charges list, filtered to extra-cost payments; ChargeShareType is not
        // projected and stays at its default.
        List<AdminListAccountingPayments> list_payment_extracost = await _userPaymentRepository.Table
            .Include(e => e.building)
            .Include(e => e.User)
            .Include(e => e.ExtraCost)
            .Where(e => e.IsDeleted == false)
            .Where(e => e.ExtraCostId != null)
            .OrderByDescending(i => i.CreatedAtUtc)
            .Select(e => new AdminListAccountingPayments
            {
                Title = e.ExtraCost.Title,
                BuildingId = e.BuildingId,
                FullName = e.User.FirstName + " " + e.User.LastName,
                BuildingName = e.building.Name,
                Amount = e.Amount,
                IsPaid = e.IsPaid,
                UserPaymentType = e.UserPaymentType,
                PaymentAtUtc = e.PaymentAtUtc,
                CreatedAtUtc = e.CreatedAtUtc,
            })
            .ToListAsync();

        ViewBag.list_payment_extracost = list_payment_extracost;

        return View("~/Views/Home/Payment/ExtraCost.cshtml");
    }

    [HttpGet("home/accounting/building/bill_charge_internet")]
    public async Task<IActionResult> getListPaymentOrder()
    {
        // Order payments carry no building here, so BuildingId and BuildingName keep their
        // defaults; Title follows the Order to its Product name.
        List<AdminListAccountingPayments> list_payment_order = await _userPaymentRepository.Table
            .Include(e => e.Order)
            .Where(e => e.IsDeleted == false)
            .Where(e => e.OrderId != null)
            .OrderByDescending(i => i.CreatedAtUtc)
            .Select(e => new AdminListAccountingPayments
            {
                Title = e.Order.Product.Name,
                FullName = e.User.FirstName + " " + e.User.LastName,
                Amount = e.Amount,
                IsPaid = e.IsPaid,
                UserPaymentType = e.UserPaymentType,
                PaymentAtUtc = e.PaymentAtUtc,
                CreatedAtUtc = e.CreatedAtUtc,
            })
            .ToListAsync();

        ViewBag.list_payment_order = list_payment_order;

        return View("~/Views/Home/Payment/BillChargeInternet.cshtml");
    }

    [HttpGet("home/accounting/building/deposit_building_user")]
    public async Task<IActionResult> getListPaymentDepositBuildingUser()
    {
        // Deposits are the rows with TransferPaymentId set, newest first.
        List<AdminListAccountingPayments> list_payment_transferpayment = await _userPaymentRepository.Table
            .Include(e => e.TransferPayment)
            .Where(e => e.IsDeleted == false)
            .Where(e => e.TransferPaymentId != null)
            .OrderByDescending(i => i.CreatedAtUtc)
            .Select(e => new AdminListAccountingPayments
            {
                Title = e.ExtraCost.Title,
                BuildingId = e.BuildingId,
                FullName = e.User.FirstName + " " + e.User.LastName,
                BuildingName = e.building.Name,
                Amount = e.Amount,
                IsPaid = e.IsPaid,
                UserPaymentType = e.UserPaymentType,
                PaymentAtUtc = e.PaymentAtUtc,
                CreatedAtUtc = e.CreatedAtUtc,
            })
            .ToListAsync();

        // Each list action uses its own ViewBag key and its own view.
        ViewBag.list_payment_transferpayment = list_payment_transferpayment;

        return View("~/Views/Home/Payment/DepositBuildingUser.cshtml");
    }

    [HttpGet("home/accounting/wallet")]
    public async Task<IActionResult> ListWalletAmount()
    {
        // جستجوی مدیران ساختمان‌ها از جدول BuildingManager و join با جدول User
        var buildingManagers = _buildingManagerRepository.TableNoTracking
            .Where(e => !e.IsDeleted)
            .Join(
                _userRepository.TableNoTracking,
                manager => manager.UserId,
                user => user.Id,
                (manager, user) => new { manager, user })
            .Join(
                _buildingRepository.TableNoTracking,
                mu => mu.manager.BuildingId,
                building => building.Id,
                (mu, building) => new
                {
                    UserId = mu.manager.UserId,
                    FirstName = mu.user.FirstName,
                    LastName = mu.user.LastName,
                    PhoneNumber = mu.user.UserName,
                    BuildingName = building.Name
                });

        // The query is run here, before any wallet call, because the balances are fetched per
        // manager outside the database query.
        var buildingManagersList = await buildingManagers.ToListAsync();

        // دریافت موجودی کیف پول برای هر یک از مدیران ساختمان
        var walletBalanceTasks = buildingManagersList.Select(async item => new PanelAdminUserBalance
        {
            FullName = item.FirstName + " " + item.LastName,
            PhoneNumber = item.PhoneNumber,
            WalletBalance = await _walletService.GetWalletUserBalanceAsync(item.UserId),
            BuildingName = item.BuildingName
        });

        // اجرای همزمان عملیات برای دریافت موجودی کیف پول همه مدیران ساختمان
        var walletBalance = await Task.WhenAll(walletBalanceTasks);

        // سورت کردن کیف پول‌ها بر اساس موجودی
        var sortedWalletBalance = walletBalance.OrderByDescending(e => e.WalletBalance).ToList();

        // انتقال داده‌ها به ویو
        ViewBag.list_wallet_balance = sortedWalletBalance;

        return View("~/Views/Home/Payment/WalletBalances.cshtml");
    }

    [HttpDelete("home/payment/delete/{buildingId}")]
    public async Task<IActionResult> deletePayment([FromRoute] Guid buildingId, CancellationToken cancellationToken)
    {
        // Removes every UserPayment of the building in one SQL DELETE, soft-deleted rows included,
        // and touches no InternalPayment rows itself. The returned count is ignored, so success is
        // reported even when nothing matched.
        await _userPaymentRepository.DeleteEntitiesAsync<UserPayment>(predicate: p => p.BuildingId == buildingId, onDbContextConnection: db => db.UserPayment);

        return Ok(new { success = true });
    }

    [HttpDelete("home/payment/singledelete/{paymentId}")]
    public virtual async Task<IActionResult> DeleteSinglePaymentById([FromRoute] Guid paymentId, CancellationToken cancellationToken)
    {
        // ابتدا بررسی می‌کنیم که آیا پرداختی با شناسه داده شده در جدول InternalPayment وجود دارد یا خیر
        var internalPayment = await _internalPaymentRepository.TableNoTracking.FirstOrDefaultAsync(p => p.UserPaymentId == paymentId);

        if (internalPayment != null)
        {
            // The untracked entity is flagged in memory, then UpdateAsync attaches it and saves
            // every column, so its other fields are written back as they were read.
            internalPayment.IsDeleted = true;
            internalPayment.DeletedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // به روزرسانی وضعیت حذف در جدول InternalPayment
            await _internalPaymentRepository.UpdateAsync(internalPayment, cancellationToken);
        }

        // سپس بررسی می‌کنیم که آیا پرداختی با شناسه داده شده در جدول UserPayment وجود دارد یا خیر
        var userPayment = await _userPaymentRepository.Table.FirstOrDefaultAsync(p => p.Id == paymentId, cancellationToken);
        // The internal payment change above is already saved by this point, so it stands even when
        // this check returns 404.
        if (userPayment == null)
        {
            return NotFound("پرداختی یافت نشد");
        }

        // حذف پرداخت از جدول UserPayment
        await _userPaymentRepository.DeleteAsync(userPayment , cancellationToken);

        return Ok(new { success = true });
    }
}
