/*
 * A titled category that each ticket must reference by TicketTypeId.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Ticket;

public class TicketType : BaseEntity<Guid>
{
    public string Title { get; set; }
}
