/*
 * Returns the signed-in user's service factors that share one tracking id, shaped as anonymous
 * objects for the client. The caller's identity claim is matched to a user row, factors are
 * filtered by both tracking id and owner, and each one is projected with its address, building,
 * category, latest item set and the workers recorded against it. Any failure is sent to the
 * notification service and answered with a 400 carrying the exception message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Exceptions;
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Worker;
using Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebFramework.Api;
using Asp.Versioning;
using Common;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Domain.services;

namespace Symero.Apart.Presentation.Controllers.v1;

public partial class ServiceFactorController : BaseController
{
    [HttpGet("GetListService")]
    public async Task<IActionResult> GetListService([FromQuery] string trackingId,
        CancellationToken cancellationToken)
    {
        try
        {
            // GetUserId yields the claim as text, which is why the lookup below compares the key
            // through ToString.
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(p =>
                p.Id.ToString() == userId, cancellationToken);
            // A token whose id matches no user row is answered with a 400 before any factor query
            // runs.
            if (user == null)
            {
                return BadRequest(Translate.invalid_user_name);
            }

            // Filtering on UserId as well as TrackingId means another user's tracking id yields an
            // empty list, not their factors; rows come newest first. In the projection, items
            // holds only the Items of the most recently created factor item, or null when there is
            // none, and Worker lists, newest first, every status entry whose Status is "4", so a
            // factor may carry several workers or none.
            var serviceList = await _serviceFactorRepository.Table
                .Include(f => f.FactorStatus.OrderByDescending(s => s.CreatedAtUtc))
                .Where(f => f.TrackingId == trackingId && f.UserId == user.Id)
                .OrderByDescending(f => f.CreatedAtUtc)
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
                    Address = f.Address != null ? new { f.Address.Id, f.Address.Address } : null,
                    Building = f.Building != null ? new { f.Building.Id, f.Building.Address } : null,
                    Category = new { f.Category.Id, f.Category.Name },
                    User = new { f.User.Id, f.User.FirstName, f.User.LastName },
                    items = f.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault(),
                    Worker = f.FactorStatus
                        .Where(r => r.Status == "4")
                        .OrderByDescending(r => r.CreatedAtUtc)
                        .Select(r => new
                        {
                            User = new
                            {
                                r.Worker.FirstName,
                                r.Worker.LastName,
                                r.Worker.Gender,
                                r.Worker.BirthDate,
                                r.Worker.MarriageStatus
                            },
                            r.Worker.PersonalImageUrl,
                            r.WorkerId
                        })
                        .ToList()
                })
                .ToListAsync(cancellationToken);

            if (serviceList == null)
            {
                throw new BadRequestException(Translate.invalid_factor_id);
            }

            return Ok(serviceList);
        }
        catch (Exception ex)
        {
            // Every exception raised in the try block lands here, including the
            // BadRequestException thrown above. The full exception text is stored through the
            // notification service with the fixed arguments shown before the 400 is returned.
            await _notificationService.CreateNotificationAsync(
                2959,
                "خطا",
                ex.ToString());
            return BadRequest(ex.Message);
        }
    }
}
