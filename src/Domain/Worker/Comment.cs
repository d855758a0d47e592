using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Worker;

/// <summary>
/// A requester's review of the expert who did a service factor (WorkId); Score feeds the
/// expert's ScoreAverage.
/// </summary>
public class Comment : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public Guid WorkerId { get; set; }
    public Guid WorkId { get; set; }
    public short Score { get; set; }
    public short Status { get; set; }
    public string? Description { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
