/*
 * Request naming an amount to withdraw and the card, by CardId.
 */
namespace Symero.Apart.Presentation.Models.Withdraw
{
    public class WithdrawRequestAmountApiRequestModel
    {
        public string CardId { get;set; }
        public decimal Price { get; set; }
    }
}
