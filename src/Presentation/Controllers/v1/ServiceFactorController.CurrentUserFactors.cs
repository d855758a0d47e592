/*
 * Returns the service factors that belong to the signed-in user as a JSON list, newest first. The
 * user id is read from the request identity and matched to a stored user. That user's non-deleted
 * factors are then each projected into an anonymous shape with address, building, category, owner
 * name and the items of their most recent factor item. Any exception is reported through the
 * notification service and becomes a 400 response carrying the exception message.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using WebFramework.Api;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Presentation.Controllers.v1;

public partial class ServiceFactorController : BaseController
{

    [HttpGet]
    [Route("GetServiceFactorForCurrentWorker")]
    public async Task<IActionResult> GetServiceFactorForCurrentWorker(CancellationToken cancellationToken)
    {
        try
        {
            string userId = HttpContext.User.Identity!.GetUserId();
            // The stored Id is converted to text because the identity supplies the user id as a
            // string.
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Id.ToString() == userId,
                cancellationToken);

            // An id with no matching user gives a bad request rather than an empty list.
            if (user == null)
                return BadRequest(Translate.invalid_user_name);

            // Each factor carries only the Items of its newest factor item by CreatedAtUtc.
            // Address and Building come back as null when absent, so clients must accept both
            // shapes.
            var factors = await _serviceFactorRepository.Table
                .Include(p => p.Category)
                .Include(p => p.Address)
                .Include(p => p.Building)
                .Include(f => f.FactorItems.OrderByDescending(s => s.CreatedAtUtc))
                .Where(f => f.UserId == user.Id)
                .Where(p => p.IsDeleted == false)
                .Select(f => new
                {
                    f.Id,
                    f.TrackingId,
                    f.CategoryId,
                    f.Status,
                    f.CreatedAtUtc,
                    f.TotalFinal,

                    f.TotalOriginal,
                    f.AddressId,
                    f.Details,
                    Address = f.Address == null
                        ? null
                        : new { f.Address!.Id, f.Address.Address },
                    Building = f.Building == null
                        ? null
                        : new { f.Building.Id, f.Building.Address },

                    Category = new { f.Category.Id, f.Category.Name },
                    User = new { f.User!.Id, f.User.FirstName, f.User.LastName },
                    items = f.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault()
                })
                .OrderByDescending(f => f.CreatedAtUtc)
                .ToListAsync(cancellationToken);

            if (factors == null)
                throw new BadRequestException(Translate.invalid_factor_id);
            return Ok(factors);
        }
        catch (Exception ex)
        {
            await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
            // Callers get only the exception message, while the full exception text, including the
            // stack trace, goes to the notification.
            return BadRequest(ex.Message);
        }
    }
}
