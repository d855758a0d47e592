/*
 * Returns the signed-in worker's service factors whose current status is "4", newest first, as a
 * flat JSON shape. Any error is sent to the notification service and answered with a 400 that
 * carries only the exception message.
 */
using Asp.Versioning;
using Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using WebFramework.Api;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;
using Symero.Apart.Domain.Translation;
using Common.Exceptions;
using Entities;

namespace Symero.Apart.Presentation.Controllers.v1;


public partial class ServiceFactorController : BaseController
{
    [HttpGet("Worker/Request/All/StatusFour")]
    public async Task<IActionResult> MyServiceFactors(CancellationToken cancellationToken)
    {
        try
        {
            var userId = User.Identity.GetUserId();
            // The identity's user id is a string, so each stored Id is converted to a string for
            // the comparison. If no user matches, the BadRequestException is caught below and
            // becomes a 400.
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
            if (user is null)
                throw new BadRequestException(Translate.user_restrictions);

            // IsTheLast limits the match to each factor's latest status record, and Status is
            // compared as the string "4". A missing Address or Building is projected as null.
            // items holds the Items of the most recently created factor item, or null if the
            // factor has none.
            var services = await _serviceFactorStatusRepository.Table.Include(p => p.Factor)
                .Where(p => p.Worker.UserId == user.Id && p.IsTheLast == true)
                .Where(f => f.Status == "4")
                .Distinct()
                .Include(f => f.Factor.Address)
                .Include(f => f.Factor.Building)
                .Include(f => f.Factor.Category)
                .Include(f => f.Factor.User)
                .Include(f => f.Factor.FactorItems)
                .Select(f => new
                {
                    f.Factor.Id,
                    f.Factor.TrackingId,
                    f.Factor.CategoryId,
                    f.Status,
                    f.CreatedAtUtc,
                    f.Factor.TotalFinal,
                    f.Factor.TotalOriginal,
                    f.Factor.AddressId,
                    f.Factor.Details,
                    Address = (f.Factor.Address != null) ? new { f.Factor.Address.Id, f.Factor.Address.Address } : null,
                    Building = (f.Factor.Building != null) ? new { f.Factor.Building.Id, f.Factor.Building.Address } : null,
                    Category = new { f.Factor.Category.Id, f.Factor.Category.Name },
                    User = new { f.Factor.User.Id, f.Factor.User.FirstName, f.Factor.User.LastName },
                    items = f.Factor.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault()
                })
                .OrderByDescending(f => f.CreatedAtUtc)
                .ToListAsync(cancellationToken);

            // When nothing matches, this is a 200 with an empty array.
            return Ok(services);
        }
        catch (Exception ex)
        {
            // Every exception thrown in the try block, cancellation included, is logged here with
            // its full text.
            await _notificationService.CreateNotificationAsync(2959,
                          "خطا",
                          ex.ToString()
                          );
            return BadRequest(ex.Message);
        }
    }
}
