using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Notification;
using Common;

namespace Symero.Apart.Presentation.EndUser.Services.Notification;

/// <summary>
/// Scoped lifetime comes from IScopedDependency, matching the repository's per-request scope.
/// </summary>
public class NotificationService : INotificationService, IScopedDependency
{
    private readonly IRepository<Domain.Notification.Notification> _notificationRepository;

    public NotificationService(IRepository<Domain.Notification.Notification> notificationRepository)
    {
        _notificationRepository = notificationRepository;
    }
    

    
    public async Task CreateNotificationAsync(int user_id, string title, string description,Guid? buildingId=null,Guid ?unitId=null,CancellationToken cancellationToken = default)
    {
        // New notices always start active, and saveNow:true persists the row within this call, so the
        // caller needs no separate save step; buildingId and unitId stay null when the notice is
        // not tied to a building or unit.
        await _notificationRepository.AddAsync(new Domain.Notification.Notification()
        {
            UserId = user_id,
            Title = title,
            Description = description,
            BuildingId=buildingId,
            UnitId = unitId,
            IsActive = true
        },cancellationToken,saveNow:true);
    }
}
