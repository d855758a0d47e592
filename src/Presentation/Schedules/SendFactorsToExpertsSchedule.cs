/*
 * Periodically hands new service factors, those at status 0, to matching experts. For each factor
 * it takes the province and city from the user's address, or else from the building. It then
 * selects active workers (Status 1) whose expertise matches the factor's category and whose
 * province and city equal those values. For each such worker other than the requester, it adds a
 * status row at 1, moves the factor to 1, and notifies the worker by push and in-app notification.
 * Once the factor is at 1, the requester is notified too. Factors that reach no expert stay at 0
 * and are retried on the next run, and any exception stops the run and is recorded as a
 * notification.
 */
using Coravel.Invocable;
using Common.Exceptions;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Domain.Worker;
using Entities;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using System.Text.Json;
using Symero.Apart.Services.PushNotification;

namespace Symero.Apart.Presentation.Schedules
{
    public class SendFactorsToExpertsSchedule : IInvocable
    {
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<ServiceFactor> _serviceFactorRepository;
        private readonly IRepository<ServiceFactorStatus> _factorStatusRepository;
        private readonly IRepository<WorkerExpertise> _workerExpertiseRepository;
        private readonly INotificationService _notificationService;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<AspNetUserAddress> _userAddressRepository;
        private readonly IPushNotificationService _pushNotificationService;

        public SendFactorsToExpertsSchedule(
        IRepository<AspNetUserAddress> userAddressRepository,
        IRepository<Building> buildingRepository,
          IRepository<Symero.Apart.Domain.services.ServiceFactor> serviceFactorRepository,
          IRepository<Symero.Apart.Domain.services.ServiceFactorStatus> factorStatusRepository,
          IRepository<Symero.Apart.Domain.Worker.WorkerExpertise> workerExpertiseRepository,
          EndUser.Services.Notification.INotificationService notificationService,
          IRepository<Entities.User> userRepository,
          IPushNotificationService pushNotificationService)
        {
            _userAddressRepository = userAddressRepository;
            _buildingRepository = buildingRepository;
            _serviceFactorRepository = serviceFactorRepository;
            _factorStatusRepository = factorStatusRepository;
            _workerExpertiseRepository = workerExpertiseRepository;
            _notificationService = notificationService;
            _userRepository = userRepository;
            _pushNotificationService = pushNotificationService;
            // The time zone is looked up by id once per job instance and used for every
            // CreatedAtUtc written.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        }

        public async Task Invoke()
        {

            try
            {
                
                // Category is included because its Name goes into the requester's message.
                var factors = await _serviceFactorRepository.Table.Include(x => x.Category).Where(f => f.Status == "0")
                                                                                                       .ToListAsync();

                foreach (var factor in factors)
                {
                    Guid? provinceId = null;
                    Guid? cityId = null;
                    // The user address takes precedence over the building; with neither, or with
                    // its row missing (a deleted building), province and city stay null and the
                    // expert match runs with null location values.
                    if (factor.AddressId != null)
                    {
                        var userAddress = await _userAddressRepository.Table.Where(p => p.Id == factor.AddressId).FirstOrDefaultAsync();
                        provinceId = userAddress?.ProvinceId;
                        cityId = userAddress?.CityId;
                    }
                    else if (factor.BuildingId != null)
                    {
                        var building = await _buildingRepository.Table.Where(p => p.Id == factor.BuildingId).FirstOrDefaultAsync();
                        provinceId = building?.ProvinceId;
                        cityId = building?.CityId;
                    }
                    // Null province or city values only match workers whose own values are null as
                    // well, since the filter compares them for equality. Worker.User and
                    // WorkerSkill are loaded for the expert's message, which names the skill
                    // rather than the factor's category.
                    var experts = await _workerExpertiseRepository.Table.Include(ex => ex.Worker).Include(ex => ex.Worker.User).Include(ex => ex.WorkerSkill).Where(ex => ex.WorkerSkillId == factor.CategoryId && ex.Worker.Status == 1 &&
                    ex.Worker.ProvinceId == provinceId && ex.Worker.CityId == cityId).ToListAsync();
                    foreach (var expert in experts)
                    {
                        // Skipping the requester keeps a user who is also a registered worker from
                        // receiving their own request.
                        if (factor.UserId != expert.Worker.UserId)
                        {
                            // Each matching expert gets a separate status row, all marked
                            // IsTheLast, so one factor can have several latest rows, one per
                            // worker.
                            var factorStatus = new Domain.services.ServiceFactorStatus
                            {
                                FactorId = factor.Id,
                                WorkerId = expert.WorkerId,
                                Status = "1",
                                IsTheLast = true,
                                CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone),
                                IsDeleted = false
                            };
                            Domain.services.ServiceFactorStatus changeStatus=new Domain.services.ServiceFactorStatus();
                            await _factorStatusRepository.AddAsync(factorStatus);
                            // The factor moves to "1" once per expert; with no matching experts it
                            // stays at "0" and is processed again next run.
                            factor.Status = "1";
                            await _serviceFactorRepository.UpdateAsync(factor);

                            // ارسال نوتیفیکیشن
                            if (changeStatus != null)
                            {
                                // The message carries the factor's TrackingId and the expert's
                                // skill name.
                                string text_expert = $"درخواستی به شماره فاکتور {factor.TrackingId} در زمینه {expert.WorkerSkill.Name} برای شماایجاد گردید. با مراجعه به لیست درخواست ها آن را مشاهده کنید. ";
                                string title_expert = "درخواست متخصص";
                                // ارسال نوتیفیکیشن
                                await _pushNotificationService.SendNotificationToUserAsync(expert.Worker.UserId, title_expert, text_expert);
                                // ثبت نوتیفیکیشن
                                await _notificationService.CreateNotificationAsync(expert.Worker.UserId, title_expert, text_expert);
                            }
                        }
                    }
                    // ارسال درخواست برای متخصصین به کاربر
                    //ارسال پوش نوتیفیشن
                    string text_user = $"درخواست شما به شماره فاکتور {factor.TrackingId} در زمینه {factor.Category.Name} ثبت شده است ، برای مشاهده متخصصین به صفحه خود مراجعه کنید";
                    // The requester is notified once per factor, on the run that sent it to an expert.
                    string title_user = "ثبت درخواست برای متخصص";
                    // The check fails when no expert matched or when the only match was the
                    // requester, so in those cases nobody is notified this run. Example: there are
                    // two matches and one is the requester; the other gets a status row, the
                    // factor becomes 1, and the requester is notified once.
                    if (factor.Status == "1")
                    {
                        // ارسال نوتیفیکیشن
                        await _pushNotificationService.SendNotificationToUserAsync(factor.UserId, title_user, text_user);
                        // ثبت نوتیفیکیشن
                        await _notificationService.CreateNotificationAsync(factor.UserId, title_user, text_user);
                    }
                }
            }
            catch (Exception ex)
            {
                // Factors after the failing one are not handled this run; those still at 0 are
                // picked up again next time, and the exception message is stored for user id 2959.
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.Message);

            }
        }
    }

}
