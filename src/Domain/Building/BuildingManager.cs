/*
 * Links a user to a building as one of its managers, one row per assignment, with creation, update
 * and soft-delete fields. The configuration adds only a global filter that hides rows whose
 * IsDeleted is true.
 */
using Symero.Apart.Domain.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.Building;

public class BuildingManager : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    public Guid BuildingId { get; set; }
    public Building Building { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class BuildingManagerConfiguration : IEntityTypeConfiguration<BuildingManager>
{
    public void Configure(EntityTypeBuilder<BuildingManager> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
    }
}
