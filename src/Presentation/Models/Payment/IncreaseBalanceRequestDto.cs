namespace Symero.Apart.Presentation.Models.Payment;

public class IncreaseBalanceRequestDto
{
    public decimal Amount { get; set; }
}
