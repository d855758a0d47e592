/*
 * Request body for recording a cost for the user with this integer UserId, with price, cost type,
 * description and UTC dates.
 */
namespace Symero.Apart.Presentation.Models.Unit;

public class SetResidentCostForUnitAsyncApiRequest
{
    public int UserId { get; set; }
    public decimal Price { get; set; }
    public Guid CostTypeId { get; set; }
    public string Description { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime PaymentAtUtc { get; set; }
}
