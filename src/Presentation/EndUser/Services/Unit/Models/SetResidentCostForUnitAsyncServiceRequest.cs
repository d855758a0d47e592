/*
 * Settable data holder for recording a priced cost against a unit and user. It carries a cost
 * type, UTC deadline and payment times, and an optional description.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Presentation.EndUser.Services.Unit.Models;

public class SetResidentCostForUnitAsyncServiceRequest
{
    public Guid UnitId { get; set; }
    public int UserId { get; set; }
    public decimal Price { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime PaymentAtUtc { get; set; }
    public Guid CostTypeId { get; set; }
    public string? Description { get; set; }
}
