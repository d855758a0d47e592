namespace Symero.Apart.Presentation.Models.Sms;

public class SmsPurchaseModel
{
    public Guid BuildingId { get; set; }
    public Guid ProductId { get; set; }
}
