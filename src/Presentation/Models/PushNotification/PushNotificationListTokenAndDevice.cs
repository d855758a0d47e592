namespace Symero.Apart.Presentation.Models.PushNotification;

/// <summary>
/// A push token row of the panel's list: whose device it is and when it was registered.
/// </summary>
public class PushNotificationListTokenAndDevice
{
    public string FullName { get; set; }
    public int UserId { get; set; }
    public string Mobile { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
