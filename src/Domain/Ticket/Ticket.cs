/*
 * Maps a ticket to its user, type, building and unit, with the replies held as TicketDetail rows.
 * The configuration hides soft-deleted tickets from every query through a global filter and links
 * each detail back to its ticket by TicketId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Symero.Apart.Domain.Base;
using System;
using System.Collections.Generic;

namespace Symero.Apart.Domain.Ticket;

/// <summary>
/// A request a resident opens on a unit; the building's managers answer it through Details.
/// </summary>
public class Ticket : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    public Guid TicketTypeId { get; set; }
    public TicketType TicketType { get; set; }
    public Guid BuildingId { get; set; }
    public Domain.Building.Building Building { get; set; }
    public Guid UnitId { get; set; }
    public Domain.Building.Unit Unit { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Opened is the only defined status and also the default value.
    /// </summary>
    public TicketStatus Status { get; set; }
    /// <summary>
    /// Kept as a flag separate from Status.
    /// </summary>
    public bool ReadByManager { get; set; }
    public ICollection<TicketDetail> Details { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class TicketConfiguration : IEntityTypeConfiguration<Ticket>
{
    public void Configure(EntityTypeBuilder<Ticket> builder)
    {
        // The filter applies to all LINQ queries on tickets, including those reached through
        // Include, so IgnoreQueryFilters is needed to see deleted ones.
        builder.HasQueryFilter(p => !p.IsDeleted);
        builder.HasMany(t => t.Details).WithOne(d => d.Ticket).HasForeignKey(d => d.TicketId);
    }
}
