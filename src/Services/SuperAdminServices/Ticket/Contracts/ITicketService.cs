/*
 * Contract for two ticket lists, one scoped to a single user by integer id and one unscoped; both
 * take a GridifyQuery for filtering and paging.
 */
using Gridify;
using Symero.Apart.Services.SuperAdminServices.Ticket.Models;

namespace Symero.Apart.Services.SuperAdminServices.Ticket.Contracts;

public interface ITicketService
{
    Task<TicketGetTicketsByUserIdServiceResponseModel> GetTicketsByUserIdAsync(int id, GridifyQuery query, CancellationToken cancellationToken);
    Task<TicketGetTicketsServiceResponseModel> GetTicketsAsync(GridifyQuery query, CancellationToken cancellationToken);
}
