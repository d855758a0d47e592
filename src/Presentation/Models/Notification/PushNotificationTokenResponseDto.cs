namespace Symero.Apart.Presentation.Models.Notification;

public class PushNotificationTokenResponseDto
{
    public Guid Id { get; set; }
    public string DeviceId { get; set; }
    public string Token { get; set; }
    public string Type { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
