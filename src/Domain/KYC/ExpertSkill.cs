/*
 * Defines a tree of expert skills in which each skill may name a parent through ParentId, and
 * Skills lists its children. ExpertKYCSkills holds the join rows that tie a skill to expert
 * records. The configuration hides soft-deleted skills, indexes ParentId and builds the
 * self-reference.
 */
using Symero.Apart.Domain.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Symero.Apart.Domain.KYC;

public class ExpertSkill : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid? ParentId { get; set; }
    [MaxLength(100), Required]
    public string Name { get; set; }

    [MaxLength(500)]
    public string? Description { get; set; }
    public string? Code { get; set; }
    public string? statusServices { get; set; }
    public string? statusResident { get; set; }
    public string? Logo { get; set; }
    public int Order { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }

    public ICollection<ExpertSkill> Skills { get; set; }
    public ICollection<ExpertKYCSkill> ExpertKYCSkills { get; set; }
}

public class ExpertSkillConfiguration : IEntityTypeConfiguration<ExpertSkill>
{
    public void Configure(EntityTypeBuilder<ExpertSkill> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
        builder.HasIndex(e => e.ParentId);
        // WithOne() takes no argument, so a child has no navigation back to its parent, only
        // ParentId; a skill whose ParentId is null has no parent.
        builder.HasMany(e => e.Skills).WithOne().HasForeignKey(e => e.ParentId);
    }
}
