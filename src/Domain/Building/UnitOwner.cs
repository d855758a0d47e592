/*
 * Entity row that ties one user to one unit as its owner, with the timestamp and soft-delete
 * fields its two base interfaces require.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Building;

/// <summary>
/// Links a user as owner of a unit.
/// </summary>
public class UnitOwner : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid UnitId { get; set; }
    public Unit Unit { get; set; }
    /// <summary>
    /// User keys are int, unlike the Guid keys of units and this row.
    /// </summary>
    public int UserId { get; set; }
    public User User { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    /// <summary>
    /// A soft-deleted row stays in the table with this flag set.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
