/*
 * Returns the signed-in worker's service factors whose current status is "1", as lightweight
 * summaries sorted newest first. It first resolves the caller's user record from the identity id.
 * It then queries status rows flagged as latest and projects each into an object carrying address,
 * building, category, customer and newest item set. Any exception goes to the notification service
 * and comes back as a 400 with its message.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Swashbuckle.AspNetCore.Annotations;
using Symero.Apart.Data;
using Symero.Apart.Domain;
using Symero.Apart.Domain.Translation;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1
{
    public partial class ServiceFactorController : BaseController
    {
        [HttpGet("Worker/Request/All/StatusOne")]
        public async Task<IActionResult> GetUserFactorWithLastStatus(CancellationToken cancellationToken)
        {
            try
            {
                var userId = User.Identity.GetUserId();
                // The identity id arrives as a string, so the key is compared in string form; the
                // no-tracking query suits this read-only lookup.
                var user = await _userRepository.TableNoTracking.FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                // This exception is caught by the handler below, so the caller gets a 400 with the
                // translated message and a notification is still created.
                if (user == null)
                    throw new BadRequestException(Translate.user_restrictions);

                // IsTheLast limits rows to each factor's current status, so a factor that has
                // moved past status "1" drops out. The items value is taken from the most recently
                // created factor item, or is null when there are none.
                var factors = await _serviceFactorStatusRepository.Table
                    .Include(p => p.Factor)
                    .Where(f => f.Worker.UserId == user.Id && f.IsTheLast == true)
                    .Where(f => f.Status == "1")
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
                        Address = f.Factor.Address == null ? null : new { Id = f.Factor.Address.Id, Address = f.Factor.Address.Address },
                        Building = f.Factor.Building == null ? null : new { Id = f.Factor.Building.Id, Address = f.Factor.Building.Address },
                        Category = new { Id = f.Factor.Category.Id, Name = f.Factor.Category.Name },
                        User = new { Id = f.Factor.User.Id, FirstName = f.Factor.User.FirstName, LastName = f.Factor.User.LastName },
                        items = f.Factor.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault()
                    })
                    .OrderByDescending(f => f.CreatedAtUtc)
                    .ToListAsync(cancellationToken);

                // When nothing matches, this returns 200 with an empty list.
                return Ok(factors);
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is stored; a cancelled
                // request also lands here and ends as a 400.
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
                return BadRequest(ex.Message);
            }
        }
    }
}
