namespace Symero.Apart.Presentation.Models.Sms;

public class SmsAllowance
{
    public Guid buildingId { get; set; }
    public string action { get; set; }
}
