/*
 * Tracks one KYC process for a user and a KYC type, with its status, current step and any
 * rejection reason. The configuration hides soft-deleted rows, limits each user to one live record
 * per type, and maps the user relation without cascading deletes.
 */
using Symero.Apart.Domain.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Symero.Apart.Domain.KYC;

public class KYC : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    [Required]
    public int UserId { get; set; }
    public User User { get; set; }


    [Required]
    public KycType Type { get; set; }

    [Required]
    public KycStatus Status { get; set; }

    public string? CurrentStep { get; set; }
    public string? RejectionReason { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class KYCConfiguration : IEntityTypeConfiguration<KYC>
{
    public void Configure(EntityTypeBuilder<KYC> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
        // Unique only among rows with IsDeleted = false, so once the old record of a type is
        // soft-deleted, the user can start a new one of that type.
        builder.HasIndex(k => new { k.UserId, k.Type }).IsUnique()
    .HasFilter("\"IsDeleted\" = false");
        // ClientNoAction, as in ExpertKYC: deleting a user fails on the foreign key while any KYC
        // rows still reference them.
        builder.HasOne(k => k.User)
            .WithMany()
            .HasForeignKey(k => k.UserId)
            .OnDelete(DeleteBehavior.ClientNoAction);
    }
}
