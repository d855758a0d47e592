/*
 * Creates unpaid bills from per-unit custom charges on their monthly day and texts each billed
 * resident. On each run, the current UTC time is converted to Tehran time. Custom charge rows
 * whose payment day of month matches the Tehran day are loaded with their building, units,
 * residents and users. For each row, the newest resident of its unit is chosen, and the row is
 * skipped if either of two existing-payment queries matches or if no unit-based building charge
 * shares its payment date. Otherwise an unpaid manual cash payment is added and a text with a
 * short link is sent.
 */
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Services.Services.ShortMessageService;
using Symero.Apart.Services.ShortLink;

namespace Symero.Apart.Presentation.Schedules
{
    public class CreateUnpaidUserPaymentFromCustomChargeInfoSchedule : Coravel.Invocable.IInvocable
    {
        /// <summary>
        /// Resolved once per instance, so every run compares dates against the same Tehran zone.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;

        private readonly IRepository<CustomBuildingUnitsChargeInfo> _customBuildingUnitsChargeInfoRepository;
        private readonly IRepository<Entities.User> _userRepository;
        private readonly IRepository<Domain.Payments.UserPayment> _userPaymentRepository;
        private readonly IRepository<Domain.Charge.BuildingChargeInfo> _buildingChargeInfoRepository;
        private readonly ISmsSender _smsSender;
        private readonly IShortLinkService _shortLinkService;

        public CreateUnpaidUserPaymentFromCustomChargeInfoSchedule(
            IRepository<CustomBuildingUnitsChargeInfo> customBuildingUnitsChargeInfoRepository,
            IRepository<Entities.User> userRepository,
            IRepository<Domain.Payments.UserPayment> userPaymentRepository,
            IRepository<Domain.Charge.BuildingChargeInfo> buildingChargeInfoRepository,
            ISmsSender smsSender,
            IShortLinkService shortLinkService
            )
        {
            _customBuildingUnitsChargeInfoRepository = customBuildingUnitsChargeInfoRepository;
            _userRepository = userRepository;
            _userPaymentRepository = userPaymentRepository;
            _buildingChargeInfoRepository = buildingChargeInfoRepository;
            _smsSender = smsSender;
            _shortLinkService = shortLinkService;
            // Uses the "Asia/Tehran" zone id, and FindSystemTimeZoneById throws if the host does
            // not know it, which makes construction fail.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        }

        public async Task Invoke()
        {
            // Tehran is ahead of UTC, so late in the UTC day the Tehran date can already be the
            // next day; all later day checks use the Tehran date.
            var utcNow = DateTime.UtcNow;
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
            try
            {
                // Only the day of month is compared, so a row whose MonthlyPaymentAtUtc falls on
                // day 5 is picked on every run where the Tehran day is 5, in any month. The
                // Include chain loads building, units, residents and users in the same query.
                var customChargeInfos = await _customBuildingUnitsChargeInfoRepository.Table.Where(p => p.MonthlyPaymentAtUtc.Day == iranTime.Day)
                    .Include(p => p.Building)
                    .ThenInclude(p => p.Units)
                    .ThenInclude(p => p.Residents)
                    .ThenInclude(p => p.User)
                    .ToListAsync();
                foreach(var customChargeInfo in customChargeInfos)
                {
                    // Taking the last item after ordering by Id picks the resident with the
                    // largest Id, for example 7 out of 3 and 7. A missing unit, missing residents
                    // or an empty list all give null.
                    var unitResident = customChargeInfo?.Unit?.Residents?.OrderBy(p => p.Id).LastOrDefault();
                    if(unitResident is null)
                    {
                        continue;
                    }

                    // Looks for a payment for this resident and unit whose linked custom charge
                    // info Id equals the row's BuildingId. It must be created on the same day of
                    // month as the Tehran date but in a different month or year.
                    var paymentAlreadyExist = await _userPaymentRepository.Table.Where(p => p.CustomBuildingUnitsChargeInfo.Id == customChargeInfo.BuildingId &&
                                                                                            p.UserId == unitResident.UserId &&
                                                                                            p.UnitId == unitResident.UnitId &&
                                                                                            p.CreatedAtUtc.Day == iranTime.Day &&
                                                                                            (p.CreatedAtUtc.Month != iranTime.Month || p.CreatedAtUtc.Year != iranTime.Year)
                    ).Include(p => p.building).FirstOrDefaultAsync();
                    // Any such match skips the row without creating a payment or sending a text.
                    if (paymentAlreadyExist != null) continue;

                    // The per-unit charge of the building with the same payment date owns the row.
                    // Its Id is stored on the new payment.
                    var chargeInfo = await _buildingChargeInfoRepository.Table.Where(p => p.BuildingId == customChargeInfo.BuildingId &&
                                                                                          p.ChargeShareType == ChargeShareType.UnitBasedCharge &&
                                                                                          p.MonthlyPaymentAtUtc == customChargeInfo.MonthlyPaymentAtUtc).FirstOrDefaultAsync();

                    // A unit is skipped if no per-unit charge owns the row, or if it already has a
                    // payment on the same building charge info for this resident created on today's
                    // Tehran date.
                    if (chargeInfo is null || _userPaymentRepository.TableNoTracking.Any(p => p.BuildingChargeInfo.Id == chargeInfo.Id &&
                                                                       p.User == unitResident.User &&
                                                                       p.Unit == customChargeInfo.Unit &&
                                                                       p.CreatedAtUtc.DayOfYear == iranTime.DayOfYear &&
                                                                       p.CreatedAtUtc.Year == iranTime.Year))
                        continue;

                    // The returned entity is used below for its DisplayId. Unit and user come from
                    // the loaded graph, and the amount is copied from the custom charge row.
                    var newPayment = await _userPaymentRepository.AddAsync(new Domain.Payments.UserPayment()
                    {
                        CustomBuildingUnitsChargeInfo = customChargeInfo,
                        IsPaid = false,
                        Unit = customChargeInfo.Unit,
                        BuildingChargeInfoId = chargeInfo.Id,
                        User = unitResident.User,
                        Amount = customChargeInfo.Amount,
                        building = customChargeInfo.Building,
                        UserPaymentSource = Domain.Payments.UserPaymentSource.Manual,
                        PayBy = Domain.Payments.PayBy.Cash
                    });

                    // The amount is cast to long for the text, so any fractional part is dropped,
                    // for example 150000.75 is shown as 150000. The link is built from the new
                    // payment's DisplayId.
                    // A text that fails for one resident is written out and does not stop the
                    // other units' bills.
                    try
                    {
                        // The arguments are the user's Id, the fixed key "customChargeInfo", the
                        // user name, the Persian message carrying the amount and building name,
                        // and the building Id as a string.
                        await _smsSender.SendAsync(unitResident.User.Id, "customChargeInfo",
                                                    unitResident.User.UserName, $"یک صورتحساب جدید به مبلغ {(long)customChargeInfo.Amount}  برای شما در ساختمان {customChargeInfo.Building.Name} ثبت شده است ." +
                                                    $"\n{_shortLinkService.getShortLinkFromUserPayment(newPayment.DisplayId)}",
                                                    customChargeInfo.Building.Id.ToString()
                                              );
                    }
                    catch (Exception e)
                    {
                        // Only the message is written, without a stack trace.
                        Console.WriteLine(e.Message);
                    }
                }
            }
            catch(Exception e)
            {
                // A failure outside the text send, such as in a query or in AddAsync, ends the
                // whole run, and remaining rows wait for the next invocation.
                Console.WriteLine(e.Message);
            }

        }
    }
}
