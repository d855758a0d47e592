/*
 * One withdrawal request in a list: id, amount, whether it is paid, and creation and update times.
 */
namespace Symero.Apart.Presentation.Models.Wallet;

public class GetWithdrawRequestsListResponseModel
{
    public Guid Id { get; set; }
    public bool IsPaid { get; set; }
    public decimal Price { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
