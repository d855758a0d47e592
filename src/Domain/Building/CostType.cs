/*
 * Defines a named cost category with a Title and a masterKey, plus timestamp and soft-delete
 * fields. The configuration hides soft-deleted cost types from queries, while rows that point at
 * one keep their CostTypeId.
 */
using Symero.Apart.Domain.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.Building;

public class CostType : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public string Title { get; set; }
    public string masterKey { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class CostTypeConfiguration : IEntityTypeConfiguration<CostType>
{
    public void Configure(EntityTypeBuilder<CostType> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
    }
}
