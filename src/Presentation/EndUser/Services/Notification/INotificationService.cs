/*
 * Contract for creating a notification for a user, optionally linked to a building or unit.
 */
namespace Symero.Apart.Presentation.EndUser.Services.Notification;

public interface INotificationService
{
	Task CreateNotificationAsync(
		int user_id,
		string title,
		string description,
        Guid? buildingId = null,
        Guid? unitId = null,
		CancellationToken cancellationToken = default);
}
