using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Package;

/// <summary>
/// A plan sold to building managers: Price is per unit, PeriodOfTime is in months.
/// </summary>
public class Packages : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public string Name { get; set; }
    public float Price { get; set; }
    public int PeriodOfTime { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
