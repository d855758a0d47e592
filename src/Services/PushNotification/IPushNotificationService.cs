/*
 * Contract for pushing a titled message to a user by id, optionally with an image and a
 * string-keyed data dictionary.
 */
namespace Symero.Apart.Services.PushNotification
{
    public interface IPushNotificationService
    {
        Task SendNotificationToUserAsync(int userId, string title, string body, Dictionary<string, string> data = null);

        Task SendNotificationWithImageToUserAsync(int userId, string title, string body, string imageNotif, Dictionary<string, string> data = null);
    }
}
