/*
 * Request to withdraw Price, giving both an IBan and a card number.
 */
namespace Symero.Apart.Presentation.Models.Wallet;

public class SetRequestForWithdrawApiRequestModel
{
    public decimal Price { get; set; }
    public string IBan { get; set; }
    public string CardNumber { get; set; }
}
