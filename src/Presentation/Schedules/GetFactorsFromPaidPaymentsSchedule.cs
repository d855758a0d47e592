/*
 * Periodically moves service factors from status 4 to status 5 once their payment is recorded as
 * paid, and tells the assigned worker. For each latest status row at 4 it looks up the factor's
 * payment. When that payment is paid and has a payment time, it closes the current status row,
 * appends a new latest row at 5, sets the factor itself to 5, then sends a push notification and
 * stores an in-app notification for the worker's user. Rows without a paid, timed payment are left
 * alone and checked again on the next run. Any exception ends the run and is recorded as a
 * notification instead of being rethrown.
 */
using Coravel.Invocable;
using Common.Exceptions;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Domain.Payments;
using Entities;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Services.PushNotification;

namespace Symero.Apart.Presentation.Schedules
{
    public class GetFactorsFromPaidPaymentsSchedule : IInvocable
    {
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<ServiceFactor> _serviceFactorRepository;
        private readonly IRepository<ServiceFactorStatus> _factorStatusRepository;
        private readonly IRepository<WorkerExpertise> _workerExpertiseRepository;
        private readonly INotificationService _notificationService;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<AspNetUserAddress> _userAddressRepository;
        private readonly IRepository<UserPayment> _userPaymentRepository;
        private readonly IPushNotificationService _pushNotificationService;
        private readonly IRepository<ServiceFactorStatus> _serviceFactorStatusRepository;


        public GetFactorsFromPaidPaymentsSchedule(
        IRepository<AspNetUserAddress> userAddressRepository,
        IRepository<Building> buildingRepository,
          IRepository<Symero.Apart.Domain.services.ServiceFactor> serviceFactorRepository,
          IRepository<Symero.Apart.Domain.services.ServiceFactorStatus> factorStatusRepository,
          IRepository<Symero.Apart.Domain.Worker.WorkerExpertise> workerExpertiseRepository,
          EndUser.Services.Notification.INotificationService notificationService,
          IRepository<Entities.User> userRepository,
          IRepository<Symero.Apart.Domain.Payments.UserPayment> userPaymentRepository,
          IPushNotificationService pushNotificationService,
          IRepository<ServiceFactorStatus> serviceFactorStatusRepository)
        {
            _userAddressRepository = userAddressRepository;
            _buildingRepository = buildingRepository;
            _serviceFactorRepository = serviceFactorRepository;
            _factorStatusRepository = factorStatusRepository;
            _workerExpertiseRepository = workerExpertiseRepository;
            _notificationService = notificationService;
            _userRepository = userRepository;
            _userPaymentRepository = userPaymentRepository;
            _pushNotificationService = pushNotificationService;
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
            _serviceFactorStatusRepository = serviceFactorStatusRepository;

        }

        public async Task Invoke()
        {

            try
            {
                // Worker is included because its UserId is the recipient of both notifications
                // below.
                var factorStatusList = await _serviceFactorStatusRepository.Table.Include(f => f.Worker).Where(f => f.Status == "4" && f.IsTheLast == true).ToListAsync();

                foreach (var factorStatus in factorStatusList)
                {
                    // Only the first matching payment row is read, so the decision rests on that
                    // one row.
                    var payment = await _userPaymentRepository.Table.Where(f => f.FactorId == factorStatus.FactorId && f.FactorId != null)
                                                             .FirstOrDefaultAsync();
                    if (payment != null && payment.IsPaid)
                    {
                        if (payment.PaymentAtUtc != null)
                        {
                            // Category and User are included for the message text.
                            var factor = await _serviceFactorRepository.Table.Include(p => p.Category).Include(p => p.User).Where(f => f.Id == payment.FactorId).FirstOrDefaultAsync();
                            // A missing factor throws, and the catch below then abandons every
                            // status row not yet handled in this run.
                            if (factor != null && factorStatus != null)
                            {
                                // The current row must be saved as no longer latest before the
                                // same object is changed; otherwise the update would write status
                                // 5 onto the old row.
                                factorStatus.IsTheLast = false;
                                await _serviceFactorStatusRepository.UpdateAsync(factorStatus);

                                factorStatus.Status = "5";
                                // Clearing Id and giving a fresh timestamp turns the reused object
                                // into the new latest status row passed to AddAsync.
                                factorStatus.Id = Guid.Empty;
                                factorStatus.CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
                                factorStatus.IsTheLast = true;
                                await _serviceFactorStatusRepository.AddAsync(factorStatus);

                                // The factor's own status is kept in step with its latest status
                                // row.
                                factor.Status = "5";
                                await _serviceFactorRepository.UpdateAsync(factor);
                                // The full name is the requester's first and last name joined by a
                                // space, and it goes into the worker's message along with
                                // TrackingId and the category name.
                                var fullName = factor.User.FirstName + " " + factor.User.LastName;

                                string text_expert = $"درخواست شما به شماره فاکتور {factor.TrackingId} در زمینه {factor.Category.Name} توسط کارفرما {fullName} پرداخت گردید. ";
                                string title_expert = "پرداخت هزینه توسط کارفرما";
                                // ارسال نوتیفیکیشن
                                await _pushNotificationService.SendNotificationToUserAsync(factorStatus.Worker.UserId, title_expert, text_expert);
                                // ثبت نوتیفیکیشن
                                await _notificationService.CreateNotificationAsync(factorStatus.Worker.UserId, title_expert, text_expert);
                            }
                            else
                            {
                                throw new BadRequestException(Translate.invalid_factor_id);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // Invoke therefore never throws to the scheduler; the exception message is stored
                // as a notification for the fixed user id 2959.
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.Message);

            }
        }
    }
}
