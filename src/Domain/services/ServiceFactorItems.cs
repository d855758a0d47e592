using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.services;

/// <summary>
/// A version of a factor's item list (Items is the client's JSON text); IsLast marks the current
/// one.
/// </summary>
public class ServiceFactorItems : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid FactorId { get; set; }
    public string? Items { get; set; }
    public bool IsLast { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
