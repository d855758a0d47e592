namespace Symero.Apart.Presentation.Models.Sms;

/// <summary>
/// A sent SMS with its receiver's name, as the panel lists it.
/// </summary>
public class SendSmsPanelAdminRequestModel
{
    public string FullName { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Reciver { get; set; }
    public string Message { get; set; }
    public string BuildingId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
