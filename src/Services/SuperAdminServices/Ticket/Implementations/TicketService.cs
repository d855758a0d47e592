/*
 * Lists tickets either for one user or for everyone, one Gridify page at a time. Both methods
 * switch off global query filters but still exclude soft-deleted tickets. They load each ticket's
 * type, unit, building and replies, then map every row to a response item. The latest reply
 * decides who answered last: nobody, the ticket's user, or anyone else, reported as Admin.
 */
using Common;
using Data.Repositories;
using Gridify;
using Gridify.EntityFramework;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Ticket;
using Symero.Apart.Services.SuperAdminServices.Ticket.Contracts;
using Symero.Apart.Services.SuperAdminServices.Ticket.Models;

namespace Symero.Apart.Services.SuperAdminServices.Ticket.Implementations;

public class TicketService : ITicketService, IScopedDependency
{
    #region [- Ctor -]

    public TicketService(IRepository<Domain.Ticket.Ticket> ticketRepository)
    {
        _ticketRepository = ticketRepository;
    }

    #endregion

    #region [- Fields -]

    private readonly IRepository<Domain.Ticket.Ticket> _ticketRepository;

    #endregion

    public async Task<TicketGetTicketsByUserIdServiceResponseModel> GetTicketsByUserIdAsync(int id, GridifyQuery query, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters disables every global filter on tickets, so the explicit IsDeleted
        // check here is what keeps deleted tickets out.
        var tickets = await _ticketRepository.TableNoTracking.IgnoreQueryFilters().Where(p => p.UserId == id && !p.IsDeleted)
            .Include(p => p.TicketType)
            .Include(p => p.Unit)
            .Include(p => p.Building)
            .Include(p => p.Details)
            .GridifyAsync(query, cancellationToken);

        var result = new TicketGetTicketsByUserIdServiceResponseModel();
        // TicketsCount is the total number of matching tickets, not the size of this page.
        result.TicketsCount = tickets.Count;

        foreach (var item in tickets.Data)
        {
            // Replies are sorted by creation time and the latest one is taken, and with no replies
            // the result is NoReply. A reply whose UserId equals the requested id counts as User,
            // and any other author counts as Admin. For example, a reply by the user at 10:00 and
            // one by someone else at 10:05 gives Admin.
            var lastReply = item.Details.OrderBy(p => p.CreatedAtUtc).LastOrDefault();
            LastReplyBy lastReplyBy;
            if (lastReply == null)
                lastReplyBy = LastReplyBy.NoReply;
            else if (lastReply!.UserId == id)
                lastReplyBy = LastReplyBy.User;
            else
                lastReplyBy = LastReplyBy.Admin;

            // TicketType, Building and Unit are dereferenced without null checks, so each listed
            // ticket needs all three to be present.
            result.Tickets.Add(new TicketGetTicketsByUserIdServiceResponseModel.Ticket
            {
                Id = item.Id,
                TicketType = item.TicketType.Title,
                BuildingName = item.Building.Name,
                UnitName = item.Unit.Name,
                CreatedAtUtc = item.CreatedAtUtc,
                Title = item.Title,
                Status = item.Status,
                LastReplyBy = lastReplyBy
            });
        }
        return result;
    }

    public async Task<TicketGetTicketsServiceResponseModel> GetTicketsAsync(GridifyQuery query, CancellationToken cancellationToken)
    {
        var tickets = await _ticketRepository.TableNoTracking.IgnoreQueryFilters().Where(p => !p.IsDeleted)
            .Include(p => p.TicketType)
            .Include(p => p.Unit)
            .Include(p => p.Building)
            .Include(p => p.Details)
            .GridifyAsync(query, cancellationToken);

        var result = new TicketGetTicketsServiceResponseModel();
        result.TicketsCount = tickets.Count;

        foreach (var item in tickets.Data)
        {
            var lastReply = item.Details.OrderBy(p => p.CreatedAtUtc).LastOrDefault();
            LastReplyBy lastReplyBy;
            if (lastReply == null)
                lastReplyBy = LastReplyBy.NoReply;
            else if (lastReply!.UserId == item.UserId)
                lastReplyBy = LastReplyBy.User;
            else
                lastReplyBy = LastReplyBy.Admin;

            // Unlike the per-user listing, each item here also carries BuildingId and UnitId.
            result.Tickets.Add(new TicketGetTicketsServiceResponseModel.Ticket
            {
                Id = item.Id,
                TicketType = item.TicketType.Title,
                BuildingName = item.Building.Name,
                UnitName = item.Unit.Name,
                CreatedAtUtc = item.CreatedAtUtc,
                Title = item.Title,
                Status = item.Status,
                LastReplyBy = lastReplyBy,
                BuildingId = item.BuildingId,
                UnitId = item.UnitId
            });
        }
        return result;
    }
}
