namespace Symero.Apart.Presentation.Models.Ticket;

public class TicketReplyApiRequestModel
{
    public string Description { get; set; }
}
