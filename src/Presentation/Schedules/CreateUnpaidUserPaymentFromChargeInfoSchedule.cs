/*
 * Turns building charge definitions that fall due today in Tehran local time into unpaid bills for
 * each unit, then moves each definition's due date forward. Invoke loads the due charge infos with
 * their building, units, residents and users. For each unit it checks whether today's bill already
 * exists, works out the amount from the share type, stores the bill, and sends an SMS and an
 * in-app notification. Errors are sent to a fixed user id as notifications instead of stopping the
 * scheduler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Coravel.Invocable;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Services.ShortLink;
using Symero.Apart.Services.Services.ShortMessageService;

namespace Symero.Apart.Presentation.Schedules;

public class CreateUnpaidUserPaymentFromChargeInfoSchedule : IInvocable
{
    /// <summary>
    /// Resolved once in the constructor so every run converts the current UTC time with the same
    /// zone.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<BuildingChargeInfo> _buildingChargeInfoRepository;
    private readonly ISmsSender _smsSender;
    private readonly IShortLinkService _shortLinkService;
    private readonly INotificationService _notificationService;

    public CreateUnpaidUserPaymentFromChargeInfoSchedule(IRepository<UserPayment> userPaymentRepository,
        IRepository<BuildingChargeInfo> buildingChargeInfoRepository, IShortLinkService shortLinkService,
        INotificationService notificationService, ISmsSender smsSender)
    {
        _userPaymentRepository = userPaymentRepository;
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _smsSender = smsSender;
        _shortLinkService = shortLinkService;
        _notificationService = notificationService;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    /// <summary>
    /// Coravel calls this on whatever schedule the host registers. The method handles its own
    /// errors and does not rethrow, so Coravel sees each run finish normally.
    /// </summary>
    public async Task Invoke()
    {
        try
        {
            // "Today" means the Tehran calendar date. It is compared by day, month and year
            // against the stored due date and against the stored creation date of existing bills.
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // Units, residents and users are loaded eagerly here. This lets the loops below read
            // Units.Count and resident sums without further queries.
            var dueChargeInfos = await _buildingChargeInfoRepository.Table
                .Where(p => p.IsDeleted == false && p.periodOfTimeAtUtc != null)
                .Where(p => p.periodOfTimeAtUtc.Value.Day == iranTime.Day &&
                            p.periodOfTimeAtUtc.Value.Month == iranTime.Month &&
                            p.periodOfTimeAtUtc.Value.Year == iranTime.Year)
                .Include(p => p.Building)
                .ThenInclude(p => p.Units)
                .ThenInclude(p => p.Residents)
                .ThenInclude(p => p.User)
                .ToListAsync();

            foreach (var chargeInfo in dueChargeInfos)
            {
                foreach (var unit in chargeInfo.Building.Units)
                {
                    // Only the resident with the lowest Id is billed and notified for a unit.
                    // Units with no residents are skipped, but they still count in the "equal"
                    // division below.
                    var unitResident = unit.Residents.OrderBy(p => p.Id).FirstOrDefault();
                    if (unitResident is null)
                        continue;

                    var userPayment = await _userPaymentRepository.Table
                        .Where(p => p.IsDeleted == false)
                        .Where(p => p.BuildingChargeInfo.Id == chargeInfo.Id)
                        .Where(p => p.BuildingId == chargeInfo.BuildingId)
                        .Where(p => p.UserId == unitResident.UserId)
                        .Where(p => p.UnitId == unitResident.UnitId)
                        .Where(p => p.CreatedAtUtc.Day == iranTime.Day &&
                                    p.CreatedAtUtc.Month == iranTime.Month &&
                                    p.CreatedAtUtc.Year == iranTime.Year)
                        .Include(p => p.building)
                        .FirstOrDefaultAsync();
                    if (userPayment is null)
                    {
                        var paymentAmount = decimal.Zero;
                        if (chargeInfo.ChargeShareType == "equal")
                        {
                            // For example, an Amount of 1,200,000 in a building with 4 units gives
                            // each unit a bill of 300,000.
                            paymentAmount = chargeInfo.Amount / chargeInfo.Building.Units.Count;
                        }
                        else if (chargeInfo.ChargeShareType == "person")
                        {
                            var totalResidents = 0; // تعریف متغیر برای جمع کردن تعداد ساکنان
                            foreach (var buildingUnit in chargeInfo.Building.Units)
                            {
                                totalResidents = totalResidents + buildingUnit.Residents.Sum(p => p.TotalResidentsInUnit);
                            }

                            // When the total is not zero, the multiply and the divide cancel out,
                            // so every resident is charged Amount. A unit whose residents have a
                            // TotalResidentsInUnit sum of 3, with an Amount of 50,000, gets
                            // 150,000.
                            var amountForAllResidents = chargeInfo.Amount * totalResidents;
                            var amountPerResident = amountForAllResidents / totalResidents; // محاسبه پرداختی نهایی

                            paymentAmount = amountPerResident * unit.Residents.Sum(p => p.TotalResidentsInUnit);
                        }
                        else if (chargeInfo.ChargeShareType == "square")
                        {
                            // Amount is treated as a rate per unit of Meterage.
                            paymentAmount = chargeInfo.Amount * unit.Meterage;
                        }

                        // The share is multiplied by periodOfTime and then truncated toward zero
                        // by the long cast. For example, 333,333.33 × 3 = 999,999.99, which
                        // becomes 999,999.
                        paymentAmount = (long)(paymentAmount * chargeInfo.periodOfTime);

                        long displayId = 0;
                        if (chargeInfo.ChargeShareType != ChargeShareType.UnitBasedCharge)
                        {
                            var createdUserPayment = await _userPaymentRepository.AddAsync(
                                new UserPayment
                                {
                                    BuildingChargeInfo = chargeInfo,
                                    IsPaid = false,
                                    Unit = unit,
                                    User = unitResident.User,
                                    Amount = paymentAmount,
                                    building = chargeInfo.Building,
                                    UserPaymentSource = UserPaymentSource.ScheduleChargeInfo,
                                    PayBy = PayBy.None,
                                    CreatedAtUtc = iranTime,
                                    DeadlineAtUtc = iranTime.AddDays(chargeInfo.differentOfTimeDay),
                                });
                            // DisplayId from the stored bill is used to build the short link in
                            // the message. It stays 0 only on the path where no message is sent.
                            displayId = createdUserPayment.DisplayId;
                        }

                        if (chargeInfo.ChargeShareType != ChargeShareType.UnitBasedCharge)
                        {
                            var message =
                                $"یک صورتحساب جدید به مبلغ {(long)paymentAmount} با عنوان {chargeInfo.Title} برای شما در ساختمان {chargeInfo.Building.Name} ثبت شده است .\n{_shortLinkService.getShortLinkFromUserPayment(displayId)}";
                            
                            // A message that fails for one resident is reported and does not stop the
                            // other units' bills or the date moving on.
                            try
                            {
                                await _smsSender.SendAsync(unitResident.User.Id, "scheduleChargeInfo", unitResident.User.UserName,
                                    message, chargeInfo.Building.Id.ToString());

                                await _notificationService.CreateNotificationAsync(unitResident.User.Id,
                                    "پرداخت شارژ ماهیانه", message, chargeInfo.Building.Id,
                                    unit.Id);
                            }
                            catch (Exception e)
                            {
                                // Only the exception text is kept. It goes to the same fixed user
                                // id that every error path here reports to.
                                await _notificationService.CreateNotificationAsync(2959, "خطا برای ارسال پیامک زمان بندی", e.Message);
                            }
                        }
                    }
                }

                try
                {
                    // The entity is queried again by Id before its date is changed, and that copy
                    // is the one saved.
                    var chargeInfoToUpdate = await _buildingChargeInfoRepository.Table
                        .FirstOrDefaultAsync(p => p.Id == chargeInfo.Id);

                    // The date moves forward by periodOfTime months, so this charge info no longer
                    // matches today's date on later runs. For example, a periodOfTime of 3 moves
                    // the due date from the 10th of one month to the 10th three months later.
                    chargeInfoToUpdate.periodOfTimeAtUtc = chargeInfoToUpdate.periodOfTimeAtUtc?.AddMonths(chargeInfo.periodOfTime);
                    await _buildingChargeInfoRepository.UpdateAsync(chargeInfoToUpdate);
                }
                catch (Exception e)
                {
                    await _notificationService.CreateNotificationAsync(2959, "خطا برای ارسال پیامک زمان بندی", e.Message);
                    Console.WriteLine(e.Message);
                    // Rethrowing leaves the loop, so charge infos later in the list get no bills
                    // on this run. The outer catch then reports the error a second time.
                    throw;
                }
            }
        }
        catch (Exception e)
        {
            // This catch swallows the exception after reporting it, so a failing run ends quietly.
            await _notificationService.CreateNotificationAsync(2959, "خطا برای ارسال پیامک زمان بندی", e.Message);
        }
    }
}
