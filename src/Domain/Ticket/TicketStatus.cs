/*
 * Ticket states; Opened, zero, is the only one and the default.
 */
namespace Symero.Apart.Domain.Ticket;

public enum TicketStatus
{
    Opened = 0
}
