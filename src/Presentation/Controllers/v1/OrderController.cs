/*
 * Serves version 1 HTTP endpoints that read the calling user's orders through an injected order
 * repository. Both actions take the user id from the request identity and query untracked rows.
 * They skip soft-deleted orders, match UserId as a string against that id, and load each order's
 * Product. The list comes newest first, while the single lookup also matches Id.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Symero.Apart.Domain.Order;
using WebFramework.Api;
using Common;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class OrderController : BaseController
    {
        private readonly IRepository<Order> _orderRepository;

        public OrderController(IRepository<Order> orderRepository)
        {
            _orderRepository = orderRepository;
        }
        [HttpGet("")]
        public virtual async Task<ActionResult> Get(
           CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity!.GetUserId();
            // Soft-deleted orders are excluded, and comparing UserId to the caller's id claim
            // keeps each list to the caller's own orders.
            var result = await _orderRepository.TableNoTracking.Where(p => p.IsDeleted == false
                                                                       && p.UserId.ToString() == userId)
.Include(p => p.Product).OrderByDescending(p => p.CreatedAtUtc).ToListAsync(cancellationToken);
            // With no matching orders this still answers 200, with an empty list.
            return Ok(result);
        }
        [HttpGet("{id}")]
        public virtual async Task<ActionResult> GetAsync([FromRoute] Guid id,
     CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity!.GetUserId();
            // FirstAsync throws when nothing matches, such as an unknown, deleted or other user's
            // order id, instead of returning null.
            var result = await _orderRepository.TableNoTracking.Where(p => p.IsDeleted == false
                                                                       && p.UserId.ToString() == userId && p.Id == id)
.Include(p => p.Product).FirstAsync(cancellationToken);
            return Ok(result);
        }
    }
}
