using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Building;

/// <summary>
/// Links a user as resident of a unit; TotalResidentsInUnit is the household's head count, used
/// by per-person charges.
/// </summary>
public class UnitResident : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid UnitId { get; set; }
    public Unit Unit { get; set; }
    public int UserId { get; set; }
    public User User { get; set; }
    public int TotalResidentsInUnit { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
