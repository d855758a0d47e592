using System.Security.Claims;
using Common;
using Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Ticket;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Models;
using Symero.Apart.Presentation.Models.Ticket;
using WebFramework.Api;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class TicketController : BaseController
    {
        private readonly IRepository<TicketType> _ticketTypeRepository;
        private readonly IRepository<Entities.User> _userRepository;
        private readonly IRepository<Domain.Building.Unit> _unitRepository;
        private readonly IRepository<Domain.Ticket.Ticket> _ticketRepository;
        private readonly IRepository<TicketDetail> _ticketDetailsRepository;

        public TicketController(IRepository<TicketType> ticketTypeRepository,
            IRepository<Entities.User> userRepository,
            IRepository<Domain.Building.Unit> unitRepository,
            IRepository<Domain.Ticket.Ticket> ticketRepository,
            IRepository<TicketDetail> ticketDetailsRepository)
        {
            _ticketTypeRepository = ticketTypeRepository;
            _userRepository = userRepository;
            _unitRepository = unitRepository;
            _ticketRepository = ticketRepository;
            _ticketDetailsRepository = ticketDetailsRepository;
        }

        [HttpGet("Types")]
        public virtual async Task<ActionResult> GetTypesAsync(CancellationToken cancellationToken)
        {
            var ticketTypes = await _ticketTypeRepository.TableNoTracking.ToListAsync(cancellationToken);

            return Ok(ticketTypes);
        }

        [HttpPost]
        public virtual async Task<ActionResult> CreateTicketAsync(TicketCreateTicketApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var unit = await _unitRepository.Table
                .Include(p => p.Building)
                .Where(p => p.Residents.Any(r => r.UserId == user.Id) || p.Owners.Any(o => o.UserId == user.Id))
                .FirstOrDefaultAsync(p => p.Id == model.UnitId);
            if (unit == null)
            {
                throw new BadRequestException(Translate.invalid_unit);
            }

            var ticketType = await _ticketTypeRepository.Table
                .FirstOrDefaultAsync(p => p.Id == model.TicketTypeId);
            if (ticketType == null)
            {
                throw new BadRequestException("نوع تیکت معتبر نمی باشد");
            }

            await _ticketRepository.AddAsync(new Domain.Ticket.Ticket()
            {
                User = user,
                TicketType = ticketType,
                Unit = unit,
                Building = unit.Building,
                Title = model.Title,
                Description = model.Description,
                Status = TicketStatus.Opened,
                ReadByManager = false
            }, cancellationToken);

            return Ok();
        }

        [HttpGet]
        public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var tickets = await _ticketRepository.TableNoTracking
                .Include(p => p.Unit)
                .Where(p => p.UserId == user.Id)
                .ToListAsync(cancellationToken);

            return Ok(tickets);
        }

        [HttpGet("{id}")]
        public virtual async Task<ActionResult> GetByIdAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var ticket = await _ticketRepository.TableNoTracking
                .Include(p => p.Details)
                .Include(p => p.Unit)
                .Where(p => p.UserId == user.Id)
                .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

            return Ok(ticket);
        }

        [HttpPost("{id}/reply")]
        public virtual async Task<ActionResult> ReplyAsync([FromRoute] Guid id, TicketReplyApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var ticket = await _ticketRepository.Table
                .Where(p => p.UserId == user.Id)
                .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

            if (ticket != null)
            {
                ticket.ReadByManager = false;
                await _ticketRepository.UpdateAsync(ticket, cancellationToken);

                await _ticketDetailsRepository.AddAsync(new TicketDetail()
                {
                    Description = model.Description,
                    User = user,
                    Ticket = ticket
                });
            }

            return Ok(ticket);
        }

        [HttpGet("Managers")]
        public virtual async Task<ActionResult> GetManagerTicketsAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var tickets = await _ticketRepository.TableNoTracking
                .Include(p => p.Building)
                .ThenInclude(p => p.Managers)
                .Include(p => p.Details)
                .Where(p => p.Building.Managers.Any(o => o.UserId == user.Id))
                .ToListAsync(cancellationToken);

            return Ok(tickets);
        }

        [HttpGet("Managers/{id}")]
        public virtual async Task<ActionResult> GetManagerTicketByIdAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var ticket = await _ticketRepository.Table
                .Include(p => p.Building)
                .ThenInclude(p => p.Managers)
                .Include(p => p.Details)
                .Where(p => p.Building.Managers.Any(o => o.UserId == user.Id) &&
                            p.Id == id)
                .FirstOrDefaultAsync(cancellationToken);
            if (ticket == null)
            {
                throw new NotFoundException(Translate.invalid_id);
            }
            ticket.ReadByManager = true;
            await _ticketRepository.UpdateAsync(ticket);

            return Ok(ticket);
        }

        [HttpGet("Managers/GetTicketsUnreadCount")]
        public virtual async Task<ActionResult> GetTicketsUnreadCountAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var ticketCount = await _ticketRepository.Table
                .Include(p => p.Building)
                .ThenInclude(p => p.Managers)
                .Include(p => p.Details)
                .Where(p => p.Building.Managers.Any(o => o.UserId == user.Id) && p.ReadByManager == false)
                .CountAsync(cancellationToken);

            return Ok(ticketCount);
        }

        [HttpPost("Managers/{id}/reply")]
        public virtual async Task<ActionResult> ManagerReplyAsync([FromRoute] Guid id, TicketReplyApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var ticket = await _ticketRepository.Table
                .Include(p => p.Unit)
                .Where(p => p.Building.Managers.Any(o => o.UserId == user.Id) &&
                p.Id == id)
                .FirstOrDefaultAsync(cancellationToken);

            if (ticket != null)
            {
                ticket.ReadByManager = true;
                await _ticketRepository.UpdateAsync(ticket);

                await _ticketDetailsRepository.AddAsync(new TicketDetail()
                {
                    Description = model.Description,
                    User = user,
                    Ticket = ticket
                });
            }

            return Ok(ticket);
        }
    }
}
