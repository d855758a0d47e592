using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Sms;

/// <summary>
/// An SMS plan bought for a building: RemainsCount messages left, valid Deadline months from
/// CreatedAtUtc.
/// </summary>
public class SmsPurchase : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public Guid BuildingId { get; set; }
    public Guid ProductId { get; set; }
    public int RemainsCount { get; set; }
    public int Deadline { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
