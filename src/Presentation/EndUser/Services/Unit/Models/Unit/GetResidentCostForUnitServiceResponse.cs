/*
 * Holds one resident cost for a unit as plain settable properties, with no validation or logic of
 * its own.
 */
namespace Symero.Apart.Presentation.EndUser.Services.Unit.Models.Unit;

public class GetResidentCostForUnitServiceResponse
{
    public Guid Id { get; set; }
    public Guid UnitId { get; set; }
    public int UserId { get; set; }
    public decimal Price { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime PaymentAtUtc { get; set; }
    public Guid CostTypeId { get; set; }
    /// <summary>
    /// Description and AttachmentAddress may be null; every other property is a non-nullable value
    /// type.
    /// </summary>
    public string? Description { get; set; }
    public string? AttachmentAddress { get; set; }
}
