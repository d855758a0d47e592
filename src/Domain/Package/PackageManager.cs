using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Package;

/// <summary>
/// A package bought for one building: UnitCount unit credits until ExpiredOfTimeAtUtc.
/// IsPackageActive is 0 while unpaid, 1 once paid (PackageActive.Actived) and 2 when used up
/// (PackageActive.DeActived).
/// </summary>
public class PackageManager : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public int UserId { get; set; }
    public Guid BuildingId { get; set; }
    public Guid PackageId { get; set; }
    public Packages Package { get; set; }
    public int UnitCount { get; set; }
    public bool IsActive { get; set; }
    public int IsPackageActive { get; set; }
    public DateTime ExpiredOfTimeAtUtc { get; set; }
    public string? ExpiredOfTimeAtPersian { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
