/*
 * Records an extra cost raised for a building: an Amount, a PayBy choice, an optional title,
 * description and attachment, a deadline, and the user it is tied to. The configuration hides
 * soft-deleted rows from queries.
 */
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.ExtraCost;

public class ExtraCost : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid BuildingId { get; set; }
    public Symero.Apart.Domain.Building.Building Building { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public PayBy PayBy { get; set; }
    public decimal Amount { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// An array of unit ids kept on the row itself rather than through a relation to Unit, so
    /// nothing in this mapping ties these ids to units that exist.
    /// </summary>
    public Guid[]? Units { get; set; }
    public User? User { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public string? Attachment { get; set; }
}

public class ExtraCostConfiguration : IEntityTypeConfiguration<ExtraCost>
{
    public void Configure(EntityTypeBuilder<ExtraCost> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
    }
}
