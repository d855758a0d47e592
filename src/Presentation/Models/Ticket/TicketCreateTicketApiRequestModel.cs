namespace Symero.Apart.Presentation.Models.Ticket;

public class TicketCreateTicketApiRequestModel
{
    public Guid UnitId { get; set; }
    public Guid TicketTypeId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
}
