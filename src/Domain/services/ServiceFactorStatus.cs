using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Worker;
using System;

namespace Symero.Apart.Domain.services;

/// <summary>
/// One step of a factor for one worker; IsTheLast marks the worker's current row. Latitude and
/// Longitude are where the worker is, shown to the requester once assigned.
/// </summary>
public class ServiceFactorStatus : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid FactorId { get; set; }
    public ServiceFactor Factor { get; set; }
    public Guid WorkerId { get; set; }
    public Workers Worker { get; set; }
    public string Status { get; set; }
    public bool IsTheLast { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
