/*
 * Serves the signed-in worker's request history over two GET routes. The action reads the user id
 * from the current principal, loads that user, then builds a flat list of the factors whose latest
 * status row belongs to that worker. Any failure is recorded as a notification and returned to the
 * client as a 400 response.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Symero.Apart.Domain.services; 
using Symero.Apart.Domain.Worker;
using WebFramework.Api;


namespace Symero.Apart.Presentation.Controllers.v1
{
    /// <summary>
    /// فاکتور فنی
    /// </summary>
    [ApiVersion("1")] 
    public partial class ServiceFactorController : BaseController
    {

        /// <summary>
        /// Both routes bind to this single action. The caller is identified only by the
        /// authenticated principal, not by any route or query value.
        /// </summary>
        [HttpGet("ConfirmedServiceFactorForHistory")]
        [HttpGet("Worker/Request/All")]
        public async Task<IActionResult> ConfirmedServiceFactorForHistoryAsync(CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                
                // The user id is compared as a string. A missing user throws inside the try, so
                // the catch below turns it into a 400 response.
                var user = await _userRepository.TableNoTracking
                        .FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken);
                if (user == null)
                    throw new BadRequestException(Domain.Translation.Translate.user_restrictions);

                // Only status rows flagged IsTheLast are kept, so each factor is listed with its
                // current status. Address and Building come out null when the factor has none.
                // items holds the Items of the newest factor item, and sorting uses the status
                // row's CreatedAtUtc, newest first.
                var factorList = await _serviceFactorStatusRepository.Table.Include(p => p.Factor)
                .Where(f => f.Worker.UserId == user.Id && f.IsTheLast == true)
                .Distinct()
                .Include(f => f.Factor.Address)
                .Include(f => f.Factor.Building)
                .Include(f => f.Factor.Category)
                .Include(f => f.Factor.User)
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
                    Address =(f.Factor.Address == null ? null : new {Id= f.Factor.Address.Id, Address = f.Factor.Address.Address }),
                    Building =(f.Factor.Building == null ? null : new {Id= f.Factor.Building.Id, Address = f.Factor.Building.Address }),
                    Category = new { Id= f.Factor.Category.Id, Name = f.Factor.Category.Name },
                    User = new { Id = f.Factor.User.Id, FirstName = f.Factor.User.FirstName, LastName = f.Factor.User.LastName },
                    items = f.Factor.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc).Select(fi => fi.Items).FirstOrDefault()
                })
                .OrderByDescending(f => f.CreatedAtUtc)
                .ToListAsync(cancellationToken);
                
                // A worker with no matching rows gets 200 with an empty list.
                return Ok(factorList);
            }
            catch (Exception ex)
            {
                // The full exception text goes only into the notification. The client sees just
                // ex.Message.
                await _notificationService.CreateNotificationAsync(2959, "خطا", ex.ToString());
                return BadRequest(ex.Message);
            }
        }
    }
}
