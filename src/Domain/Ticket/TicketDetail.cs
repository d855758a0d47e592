using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Ticket;

/// <summary>
/// One message in a ticket's thread, written by the resident or a manager.
/// </summary>
public class TicketDetail : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public Guid TicketId { get; set; }
    public Ticket Ticket { get; set; }
    public int UserId { get; set; }
    public User User { get; set; }
    public string Description { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
