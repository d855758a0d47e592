/*
 * Carries ticket rows and a count for a general ticket listing, with the list created empty in the
 * constructor. Unlike the by-user model, each row also holds the building and unit ids.
 * TicketsCount is set by whoever fills the model and is not derived from the list.
 */
using Symero.Apart.Domain.Ticket;

namespace Symero.Apart.Services.SuperAdminServices.Ticket.Models;

public class TicketGetTicketsServiceResponseModel
{
    public TicketGetTicketsServiceResponseModel()
    {
        Tickets = new List<Ticket>();
    }

    public int TicketsCount { get; set; }
    public List<Ticket> Tickets { get; set; }

    public class Ticket
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string TicketType { get; set; }
        public Guid BuildingId { get; set; }
        public string BuildingName { get; set; }
        public Guid UnitId { get; set; }
        public string UnitName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public TicketStatus Status { get; set; }
        public LastReplyBy LastReplyBy { get; set; }
    }
}
