/*
 * Records a user notification by adding a new active notification entity, optionally tied to a
 * building and unit, through the injected notification repository; the method returns only once
 * the awaited add completes.
 */
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Presentation.EndUser.Common;
using Symero.Apart.Presentation.EndUser.Services.Financial;

namespace Symero.Apart.Presentation.EndUser.Services.Notification;

public class WalletService : INotificationService, IScopedDependency
{
    private readonly IRepository<Domain.Notification.Notification> _notificationRepository;

    public WalletService(IRepository<Domain.Notification.Notification> notificationRepository)
    {
        _notificationRepository = notificationRepository;
    }

    public async Task CreateNotificationAsync(int user_id, string title, string description, Guid? buildingId = null, Guid? unitId = null, CancellationToken cancellationToken = default)
    {
        // Building and unit ids default to null, so a notification can be stored without either
        // link, and each new record starts with IsActive set to true.
        await _notificationRepository.AddAsync(new()
        {
            UserId = user_id,
            Title = title,
            Description = description,
            BuildingId = buildingId,
            UnitId = unitId,
            IsActive = true,
        }, cancellationToken, true);
    }
}
