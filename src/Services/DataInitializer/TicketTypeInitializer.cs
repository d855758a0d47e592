/*
 * Seeds the ticket type table with two fixed titles. Each title is checked on its own, so a repeat
 * run adds only the titles still missing and never adds a second row for a title already present.
 */
using System.Linq;
using System.Threading.Tasks;
using  Symero.Apart.Domain.Ticket;
using Common;
using Services.DataInitializer;
using Symero.Apart.Data.Repositories;


namespace Symero.Apart.Services.DataInitializer;

public class TicketTypeInitializer : IDataInitializer, ITransientDependency
{
    private readonly IRepository<TicketType> _ticketTypeRepository;

    public TicketTypeInitializer(IRepository<TicketType> ticketTypeRepository)
    {
        _ticketTypeRepository = ticketTypeRepository;
    }

    public async Task InitializeData()
    {
        // This check runs before its own Add, so the first title is skipped when it already exists
        // even if the second is missing, and the second block then decides independently.
        if (!_ticketTypeRepository.Table.Any(p => p.Title == "پشتیبانی فنی"))
        {
            _ticketTypeRepository.Add(new TicketType
            {
                Title = "پشتیبانی فنی"
            });
        }

        if (!_ticketTypeRepository.Table.Any(p => p.Title == "پشتیبانی مالی"))
        {
            _ticketTypeRepository.Add(new TicketType
            {
                Title = "پشتیبانی مالی"
            });
        }
    }
}
