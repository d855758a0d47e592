using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Sms;

/// <summary>
/// A manager's consent that reminder SMS be sent for one building.
/// </summary>
public class SendSmsAllowance : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public Guid BuildingId { get; set; }
    public string? Action { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
