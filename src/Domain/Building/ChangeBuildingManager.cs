/*
 * Records a request to move a building from its current owner user to a new owner user, each held
 * as an int id plus a navigation. The request carries an Otp string, and the IsUsed and
 * IsCancelled flags mark its state.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Building;

public class ChangeBuildingManager : BaseEntity<Guid>,  ICreateAndUpdateDateTime, ISoftDelete
{
    public string Otp { get; set; }
    public int CurrentOwnerUserId { get; set; }
    public User CurrentOwnerUser { get; set; }
    public int NewOwnerUserId { get; set; }
    public User NewOwnerUser { get; set; }
    public Guid BuildingId { get; set; }
    public Building Building { get; set; }
    public bool IsUsed { get; set; }
    public bool IsCancelled { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
