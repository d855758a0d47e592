/*
 * Serves the calling worker's open work on two GET routes: it resolves the caller's user row, then
 * lists the factors whose current status entry is "3" and whose worker belongs to that user. Each
 * row carries factor totals, address, building, category, customer name and the items of its
 * newest factor item, newest status first. Any failure is reported through the notification
 * service and answered with a 400.
 */
using Common.Exceptions;
using Common;
using Entities;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Worker;
using WebFramework.Api;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Symero.Apart.Domain.Translation;
using Asp.Versioning;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public partial class ServiceFactorController
    {

        /// <summary>
        /// Both route templates bind to this one action, so either path returns the same result.
        /// </summary>
        [HttpGet("GetFreeServiceFactor")]
        [HttpGet("Worker/Request/All/StatusThree")]
        public async Task<IActionResult> GetFreeServiceFactor(CancellationToken cancellationToken)
        {
            // Every exception, including the BadRequestException thrown below, ends in the catch
            // block, so a missing user also yields a plain 400 with the translated message.
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                // The key is compared as text because the identity yields a string, and a
                // non-matching id leaves user null.
                User? user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);

                if(user is null)
                    throw new BadRequestException(Translate.user_restrictions);

                // Only entries flagged IsTheLast count, so a factor appears only while its current
                // status is "3".
                var res = await _serviceFactorStatusRepository.Table
                    .Include(p => p.Factor)
                    .Where(f => f.Worker.UserId == user.Id && f.IsTheLast == true)
                    .Where(f => f.Status == "3")
                    .Distinct()
                    .Include(f=>f.Factor.Address)
                    .Include(f=>f.Factor.Building)
                    .Include(f=>f.Factor.Category)
                    .Include(f=>f.Factor.User)
                    .Include(f=>f.Factor.FactorItems)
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
                        Address = f.Factor.Address == null ? null : new { f.Factor.Address.Id, f.Factor.Address.Address },
                        Building = f.Factor.Building == null ? null : new { f.Factor.Building.Id, f.Factor.Building.Address },
                        Category = new { f.Factor.Category.Id, f.Factor.Category.Name },
                        User = new { f.Factor.User.Id, f.Factor.User.FirstName, f.Factor.User.LastName },
                        items = f.Factor.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault()
                    })
                    .OrderByDescending(f => f.CreatedAtUtc)
                    .ToListAsync(cancellationToken);

                // With no matching factors this returns an empty list, not an error.
                return Ok(res);
            }
            catch (Exception exp)
            {
                await _notificationService.CreateNotificationAsync(2959, "خطا", exp.ToString());
                // The client receives only the exception message, while the full text including
                // the stack trace goes into the notification above.
                return BadRequest(exp.Message);
            }
        }
        
    }
}
