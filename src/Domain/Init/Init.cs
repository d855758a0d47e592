/*
 * Holds app start-up data: the current app version, an update message, a support phone number, and
 * support and website links. It carries creation and update times but no soft-delete fields. The
 * configuration makes four of the strings required and caps their lengths; UpdateMessage gets
 * neither rule.
 */
using Symero.Apart.Domain.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.Init;

public class Init : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public string AppVersion { get; set; }
    public string UpdateMessage { get; set; }
    public string SupportPhone { get; set; }
    public string SupportLink { get; set; }
    public string WebsiteLink { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

public class InitConfiguration : IEntityTypeConfiguration<Init>
{
    public void Configure(EntityTypeBuilder<Init> builder)
    {

        // Required plus a maximum length gives a non-null column of that size, so the database
        // rejects a longer value when it is saved.
        builder.Property(p => p.AppVersion).IsRequired().HasMaxLength(50);
        builder.Property(p => p.SupportPhone).IsRequired().HasMaxLength(20);
        builder.Property(p => p.SupportLink).IsRequired().HasMaxLength(200);
        builder.Property(p => p.WebsiteLink).IsRequired().HasMaxLength(200);

    }
}
