namespace Symero.Apart.Presentation.Models.Sms;

public class SmsPurchasModel
{
    public Guid BuildingId { get; set; }
    public Guid ProductId { get; set; }
}
