namespace Symero.Apart.Presentation.Models.Notification;

public class PushNotificationTokenCreateApiRequestModel
{
    public string DeviceId { get; set; }
    public string Token { get; set; }
    public string Type { get; set; }
    public string PackageName { get; set; }
    public string AppVersion { get; set; }
    public string DeviceModel { get; set; }
    public string Manufacturer { get; set; }
    public string OperatingSystem { get; set; }
    public string OperatingSystemVersion { get; set; }
}
