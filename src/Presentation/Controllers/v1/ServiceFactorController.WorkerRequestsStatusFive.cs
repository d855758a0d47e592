/*
 * Returns the service factors for the signed-in worker whose flagged status row has status "5",
 * newest first. The caller's id claim is matched to a user record. Status rows are then filtered
 * by that user's worker link and projected into anonymous objects. Any failure is reported through
 * the notification service and answered with a 400 carrying the exception message.
 */
using Common;
using Common.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Translation;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1
{
    public partial class ServiceFactorController : BaseController
    {
        /// <summary>
        /// The bare HttpGet and the templated HttpGet both map to this action, so it answers the
        /// controller's base route as well as the StatusFive path.
        /// </summary>
        [Authorize]
        [HttpGet]
        [HttpGet("Worker/Request/All/StatusFive")]
        public async Task<IActionResult> GetServiceFactorList(CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();

                // The id is compared as text because the claim value is a string; a missing claim
                // or unknown id leaves user null.
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                // This exception is caught by the handler below, so it goes through the same
                // notification and 400 path as any other failure.
                if (user == null)
                    throw new BadRequestException(Translate.user_restrictions);

                // Only rows flagged IsTheLast are kept, so a factor whose flagged row has another
                // status is left out. Address and Building are null-guarded. items takes the Items
                // of the most recently created factor item, or null when there is none.
                var query = _serviceFactorStatusRepository.Table
                    .Include(p => p.Factor)
                        .Where(f => f.Worker.UserId == user.Id && f.IsTheLast == true)
                    .Where(f => f.Status == "5")
                    .Distinct()
                    .Include(f => f.Factor.Address)
                    .Include(f => f.Factor.Building)
                    .Include(f => f.Factor.Category)
                    .Include(f => f.Factor.User)
                    .Include(f => f.Factor.FactorItems)
                    .Select(f => new
                    {
                        Id = f.Factor.Id,
                        TrackingId = f.Factor.TrackingId,
                        CategoryId = f.Factor.CategoryId,
                        Status = f.Status,
                        CreatedAtUtc = f.CreatedAtUtc,
                        TotalFinal = f.Factor.TotalFinal,
                        TotalOriginal = f.Factor.TotalOriginal,
                        AddressId = f.Factor.AddressId,
                        Details = f.Factor.Details,
                        Address = f.Factor.Address == null ? null : new
                        {
                            Id = f.Factor.Address.Id,
                            Address = f.Factor.Address.Address
                        },
                        Building = f.Factor.Building == null ? null : new
                        {
                            Id = f.Factor.Building.Id,
                            Address = f.Factor.Building.Address
                        },
                        Category = new
                        {
                            Id = f.Factor.Category.Id,
                            Name = f.Factor.Category.Name
                        },
                        User = new
                        {
                            Id = f.Factor.User.Id, 
                            FirstName = f.Factor.User.FirstName,
                            LastName = f.Factor.User.LastName
                        },
                        items = f.Factor.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault(),
                    })
                    .OrderByDescending(f => f.CreatedAtUtc);

                // The query runs only here. Ordering uses the status row's CreatedAtUtc, not the
                // factor's.
                var serviceFactors = await query.ToListAsync(cancellationToken);

                return Ok(serviceFactors);
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is sent as a notification before the 400
                // reply.
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());

                return BadRequest(ex.Message);
            }
        }
    }
}
