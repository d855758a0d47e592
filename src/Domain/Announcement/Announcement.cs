using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Announcement;

/// <summary>
/// A notice a manager posts for a building, or for one unit of it when UnitId is set.
/// </summary>
public class Announcement : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public int UserId { get; set; }
    public Guid BuildingId { get; set; }
    public Domain.Building.Building Building { get; set; }
    public Guid? UnitId { get; set; }
    public Domain.Building.Unit Unit { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public string? Attachment { get; set; }
    public DateTime ExpiredAtUtc { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

public class AnnouncementConfiguration : IEntityTypeConfiguration<Announcement>
{
    public void Configure(EntityTypeBuilder<Announcement> builder)
    {
        // A unit's notices go with the unit when it is deleted.
        builder.HasOne(a => a.Unit).WithMany().HasForeignKey(a => a.UnitId).OnDelete(DeleteBehavior.Cascade);
    }
}
