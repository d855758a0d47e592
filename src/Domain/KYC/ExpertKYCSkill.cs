/*
 * Joins an expert KYC record to an expert skill, so one expert can list many skills and one skill
 * can belong to many experts. The two ids together form the primary key, so the same skill cannot
 * be attached twice to the same record.
 */
using Symero.Apart.Domain.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.KYC;

public class ExpertKYCSkill : BaseEntity<Guid>
{
    public Guid ExpertKYCId { get; set; }
    public ExpertKYC ExpertKYC { get; set; }

    public Guid ExpertSkillId { get; set; }
    public ExpertSkill ExpertSkill { get; set; }
}

public class ExpertKYCSkillConfiguration : IEntityTypeConfiguration<ExpertKYCSkill>
{
    public void Configure(EntityTypeBuilder<ExpertKYCSkill> builder)
    {
        builder.HasKey(e => new { e.ExpertKYCId,e.ExpertSkillId });

        builder
            .HasOne(e => e.ExpertKYC)
            .WithMany(e => e.ExpertKYCSkills)
            .HasForeignKey(e => e.ExpertKYCId);

        builder
        .HasOne(e => e.ExpertSkill)
        .WithMany(s => s.ExpertKYCSkills)
        .HasForeignKey(e => e.ExpertSkillId);


    }

}
