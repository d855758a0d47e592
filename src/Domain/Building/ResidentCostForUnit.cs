/*
 * Records a single cost charged to a user for a unit: a Price under a cost type, with a
 * description, an optional attachment address, a deadline and a payment time, plus the usual
 * timestamp and soft-delete fields.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Building;

public class ResidentCostForUnit : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public User User { get; set; }
    public int UserId { get; set; }
    public decimal Price { get; set; }
    public Unit Unit { get; set; }
    public Guid UnitId { get; set; }
    public CostType CostType { get; set; }
    public Guid CostTypeId { get; set; }
    public string Description { get; set; }
    public string? AttachementAddress { get; set; }

    public DateTime DeadlineAtUtc { get; set; }

    /// <summary>
    /// Not nullable, so every row holds some payment time.
    /// </summary>
    public DateTime PaymentAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
