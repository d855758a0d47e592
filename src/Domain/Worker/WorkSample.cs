using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Worker;

/// <summary>
/// Photos and videos an expert shows of past work, optionally tied to the service factor
/// (WorkId) they came from. The controller fills Picture1..10 and Video1..5 by name.
/// </summary>
public class WorkSample : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    public Guid? WorkId { get; set; }
    public Domain.services.ServiceFactor Work { get; set; }
    public string? Description { get; set; }
    public short Status { get; set; }
    public string? Picture1 { get; set; }
    public string? Picture2 { get; set; }
    public string? Picture3 { get; set; }
    public string? Picture4 { get; set; }
    public string? Picture5 { get; set; }
    public string? Picture6 { get; set; }
    public string? Picture7 { get; set; }
    public string? Picture8 { get; set; }
    public string? Picture9 { get; set; }
    public string? Picture10 { get; set; }
    public string? Video1 { get; set; }
    public string? Video2 { get; set; }
    public string? Video3 { get; set; }
    public string? Video4 { get; set; }
    public string? Video5 { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
