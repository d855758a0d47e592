namespace Symero.Apart.Presentation.Models.Payment;

public class InternalPaymentPayRequestDto
{
    public Guid PaymentId { get; set; }
}
