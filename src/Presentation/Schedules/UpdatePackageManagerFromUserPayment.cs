/*
 * Coravel job that switches package managers to active based on paid user payments. Invoke loads
 * every paid payment that has a PackageManagerId and a payment time. For each one, it looks up the
 * linked manager, skipping any that are DeActived, sets it to Actived and stamps UpdatedAtUtc with
 * the payment time. Any exception ends the run and becomes a notification carrying the error
 * message instead of being rethrown.
 */
using Coravel.Invocable;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Enums;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Domain.Package;
using Symero.Apart.Data.Repositories;

namespace Symero.Apart.Presentation.Schedules;

public class UpdatePackageManagerFromUserPayment : IInvocable
{
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly INotificationService _notificationService;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<Packages> _packageRepository;
    private readonly IRepository<PackageManager> _packageManagerRepository;
    public UpdatePackageManagerFromUserPayment(INotificationService notificationService, IRepository<UserPayment> userPaymentRepository, IRepository<Packages> packageRepository, IRepository<PackageManager> packageManagerRepository)
    {
        _notificationService = notificationService;
        _userPaymentRepository = userPaymentRepository;
        _packageRepository = packageRepository;
        _packageManagerRepository = packageManagerRepository;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }
    public async Task Invoke()
    {
        try
        {
            // All matching payments are loaded on every run, not only new ones, so each run
            // re-applies the whole history; when several payments point to one manager, the last
            // one processed sets UpdatedAtUtc.
            var allPayments = await _userPaymentRepository.Table.Where(s => s.PackageManagerId != null).Where(s => s.IsPaid == true).Where(s => s.PaymentAtUtc != null).ToListAsync();

            foreach (var payment in allPayments)
            {
                // Managers whose IsPackageActive is DeActived are left untouched by this job.
                var packageManager = await _packageManagerRepository.Table.Where(f => f.IsPackageActive != (int)PackageActive.DeActived).Where(f => f.Id == payment.PackageManagerId).FirstOrDefaultAsync();

                // A null result means the id matched no manager or the manager is DeActived; the
                // payment is skipped.
                if (packageManager != null)
                {
                    packageManager.IsPackageActive = (int)PackageActive.Actived;
                    packageManager.UpdatedAtUtc = payment.PaymentAtUtc;
                    await _packageManagerRepository.UpdateAsync(packageManager);
                }
            }
        }
        catch (Exception e)
        {
            // The message is sent under the title shown to the hard-coded recipient id 2959; since
            // nothing is rethrown, the scheduler sees the run as finished.
            await _notificationService.CreateNotificationAsync(2959, "خطا", e.Message);
        }
    }
}
