/*
 * Maps an in-app notification to a required user and, optionally, a building. The configuration
 * links each row to its user by UserId, with no inverse collection on the user side, and to a
 * building whose Notifications collection lists it. UnitId is stored without any navigation or
 * relationship.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Notification;

/// <summary>
/// An in-app message for UserId; IsActive is true until the user has seen it.
/// </summary>
public class Notification : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public int UserId { get; set; }
    public User User { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public Guid? BuildingId { get; set; }
    public Domain.Building.Building Building { get; set; }
    public Guid? UnitId { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

public class NotificationConfiguration : IEntityTypeConfiguration<Notification>
{
    public void Configure(EntityTypeBuilder<Notification> builder)
    {
        builder.HasOne(n => n.User).WithMany().HasForeignKey(n => n.UserId);
        // BuildingId is nullable, so this relationship is optional and a notification may belong
        // to no building.
        builder.HasOne(n => n.Building).WithMany(b => b.Notifications).HasForeignKey(n => n.BuildingId);
    }
}
