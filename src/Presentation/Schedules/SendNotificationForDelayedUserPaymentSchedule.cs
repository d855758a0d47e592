/*
 * Coravel job that reminds users about unpaid payments for buildings once they are overdue. Invoke
 * loads this year's open payments together with their building charge, extra cost, building, user
 * and custom charge, then skips any whose due point has not yet passed. Each remaining payment
 * gets one in-app notification, with title and text chosen by which charge link is set, checked in
 * a fixed order; a payment with none of the three links gets nothing. Only building-charge
 * reminders also try an SMS, through SendSmsIfAllowedAsync, which sends only when a
 * SendSmsAllowance row exists for that user and building.
 */
using Coravel.Invocable;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Services.Services.ShortMessageService;
using Symero.Apart.Services.ShortLink;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Data.Repositories;

namespace Symero.Apart.Presentation.Schedules;

public class SendNotificationForDelayedUserPaymentSchedule : IInvocable
    {

        private readonly IRepository<UserPayment> _userPaymentRepository;
        private readonly ISmsSender _smsSender;
        private readonly IShortLinkService _shortLinkService;
        private readonly INotificationService _notificationService;
        private readonly IRepository<SendSmsAllowance> _sendSmsAllowanceRepository;
            
        public SendNotificationForDelayedUserPaymentSchedule(IRepository<UserPayment> userPaymentRepository,
            ISmsSender smsSender, IShortLinkService shortLinkService, INotificationService notificationService,
            IRepository<SendSmsAllowance> sendSmsAllowanceRepository)
        {
            _userPaymentRepository = userPaymentRepository;
            _smsSender = smsSender;
            _shortLinkService = shortLinkService;
            _notificationService = notificationService;
            _sendSmsAllowanceRepository = sendSmsAllowanceRepository;
        }

        /// <summary>
        /// Runs the reminders with no retry or catch, so an exception from any send or notification
        /// ends the run and the remaining payments are not reached.
        /// </summary>
        public async Task Invoke()
        {
            // Only payments created this year are picked up; the included navigations are read below
            // without null checks, so each branch relies on its own link being loaded.
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran"));
            // Keeps unpaid, undeleted payments that have a building and were created in the
            // server's current calendar year; for example, a payment raised in late December drops
            // out once the year turns.
            var unpaids = await _userPaymentRepository.Table.DefaultIfEmpty()
                .Where(p => p.IsPaid == false)
                .Where(p => p.CreatedAtUtc.Year == DateTime.Now.Year)
                .Where(p => p.IsDeleted == false)
                .Where(p => p.BuildingId != null)
                .Include(p => p.BuildingChargeInfo)
                .Include(p=>p.ExtraCost)
                .Include(p => p.building)
                .Include(p => p.User)
                .Include(p=>p.CustomBuildingUnitsChargeInfo)
                .ToListAsync();

            // Due point example: with no own or extra-cost deadline, a payment created on the 1st
            // whose charge has differentOfTimeDay 10 falls due on the 11th; with no charge loaded
            // the day count is 0, so it is due at creation.
            foreach (var item in unpaids)
            {
                // A payment is overdue after its own deadline, else its extra cost's, else the days its
                // charge allows from the day it was raised.
                if ((item.DeadlineAtUtc ?? item.ExtraCost?.DeadlineAtUtc ?? item.CreatedAtUtc.AddDays(item.BuildingChargeInfo?.differentOfTimeDay ?? 0)) >= iranTime)
                    continue;

                // A payment is handled by only one branch, since each ends in continue; building
                // charge is tested first, then extra cost, then custom charge.
                if (item.BuildingChargeInfoId != null)
                {
                    // The message interpolates the amount, the charge title and the building name,
                    // dereferencing BuildingChargeInfo, building and User without checks and
                    // relying on the Includes above.
                    var text =
                        $"احتراما یادآوری می گردد یک صورتحساب به مبلغ {item.Amount} با عنوان {item.BuildingChargeInfo.Title} برای شما در ساختمان {item.building.Name} ثبت شده و مهلت پرداخت آن نیز گذشته است ";

                    // The user's UserName is passed as the phone number. The SMS goes before the
                    // notification, so a missing allowance only skips the SMS.
                    await SendSmsIfAllowedAsync(item.UserId, item.User.UserName, text, item.building.Id);

                    // The recipient is the loaded User's Id, and the building and unit ids are
                    // attached to the notification.
                    await _notificationService.CreateNotificationAsync(item.User.Id, "پیام یاداوری جهت شارژ های ماهانه",
                        text, item.BuildingId, item.UnitId);
                    continue;
                }

                // Extra-cost reminders are notification-only; this branch sends no SMS.
                if (item.ExtraCostId != null)
                {
                    var text =
                        $"احتراما یادآوری می گردد یک صورتحساب به مبلغ {item.Amount} با عنوان {item.ExtraCost.Title} برای شما در ساختمان {item.building.Name} ثبت شده و مهلت پرداخت آن نیز گذشته است ";

                    await _notificationService.CreateNotificationAsync(item.User.Id, "پیام یاداوری جهت شارژ های اضافه",
                        text, item.BuildingId, item.UnitId);
                    continue;
                }
                
                // Custom charges carry no title here, so the text names only the amount and the
                // building.
                if (item.CustomBuildingUnitsChargeInfoId != null)
                {
                    var text =
                        $"احتراما یادآوری می گردد یک صورتحساب به مبلغ {item.Amount} برای شما در ساختمان {item.building.Name} ثبت شده و مهلت پرداخت آن نیز گذشته است ";

                    await _notificationService.CreateNotificationAsync(item.User.Id, "پیام یاداوری جهت یاداوری شارز های دلخواه",
                        text, item.BuildingId, item.UnitId);
                    continue;
                }
            }
        }


        /// <summary>
        /// Only the presence of a SendSmsAllowance row for this exact user and building is checked,
        /// not its contents; with no row, the SMS is skipped silently.
        /// </summary>
        private async Task SendSmsIfAllowedAsync(int userId, string phoneNumber, string text, Guid buildingId)
        {
            var sendSmsAllowance = await _sendSmsAllowanceRepository.TableNoTracking
                .Where(b=>b.BuildingId==buildingId  &&  b.UserId==userId)
                .FirstOrDefaultAsync();
            if (sendSmsAllowance is not null)
            {
                // The message kind is passed as delayedUserPayment and the building id is passed
                // as a string.
                await _smsSender.SendAsync(userId, "delayedUserPayment", phoneNumber,
                    text, buildingId.ToString());
            }
        }
        
    }
