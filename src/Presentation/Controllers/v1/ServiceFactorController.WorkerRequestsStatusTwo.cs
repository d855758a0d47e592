/*
 * Returns the signed-in worker's factors whose current status record is "2", newest first. The
 * caller's claims are resolved to a user row, then the status repository is queried and each row
 * is shaped into a flat object with its address, building, category, customer and item list. Any
 * exception, including a missing user, is reported to the notification service and returned as a
 * 400.
 */
using Asp.Versioning;
using System.Data.Common;
using System.Data;
using System.Linq.Expressions;
using System.Security.Claims;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Worker;
using WebFramework.Api;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;
using Common;
using Common.Exceptions;

namespace Symero.Apart.Presentation.Controllers.v1;

public partial class ServiceFactorController : BaseController
{
   
    
    #region [- AddItemsToFactor -]

    /// <summary>
    /// Both routes map to this one action, so either path gives the same result.
    /// </summary>
    [HttpGet("AddItemsToFactor")]
    [HttpGet("Worker/Request/All/StatusTwo")]
    [SwaggerOperation(
        Summary = "ذخیره آیتم های فاکتور برای کارگر",
        Description = "")]
    public async Task<IActionResult> AddItemsToFactorAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The id comes from the claims as a string, so the lookup below compares against the
            // string form of each user's Id.
            var userId = HttpContext.User.Identity.GetUserId();

            
            // Read without tracking because only the user's Id is used afterwards.
            var user = await _userRepository.TableNoTracking
                .FirstOrDefaultAsync(usr => usr.Id.ToString() == userId, cancellationToken)
                .ConfigureAwait(false);

            if (user == null)
            {
                // The catch below handles this exception, so the client gets a 400 with this
                // message and a notification is also created.
                throw new BadRequestException(Symero.Apart.Domain.Translation.Translate.user_restrictions);
            }

            // The IsTheLast filter keeps only each factor's current status row, so a factor that
            // has moved on from "2" is left out. The items field takes Items from the most
            // recently created factor item, or null when the factor has none.
            var factors = await _serviceFactorStatusRepository.Table
            .Include(p => p.Factor)
            .Where(f => f.Worker.UserId == user.Id && f.IsTheLast == true)
            .Where(f => f.Status == "2" )
            .Distinct()
            .Include(f => f.Factor.Address)
            .Include(f => f.Factor.Building)
            .Include(f => f.Factor.Category)
            .Include(f => f.Factor.User)
            .Include(f=> f.Factor.FactorItems)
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
                    Address = f.Factor.Address == null
                        ? null
                        : new
                        {
                            Id = f.Factor.Address.Id,
                            Address = f.Factor.Address.Address
                        },
                    Building = f.Factor.Building == null
                        ? null
                        : new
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
                    items = f.Factor.FactorItems.OrderByDescending(fi => fi.CreatedAtUtc)
                    .Select(fi => fi.Items).FirstOrDefault()
                })
                .OrderByDescending(f => f.CreatedAtUtc)
                .ToListAsync(cancellationToken);

            // When nothing matches, the response is an empty list with status 200.
            return Ok(factors);
        }
        catch (Exception exp)
        {
            // The full exception text, including the stack trace, goes into the notification body.
            await _notificationService.CreateNotificationAsync(2959, "خطا" , exp.ToString())
                .ConfigureAwait(false);
            // Every failure, cancellation included, reaches the client as a 400 carrying only the
            // exception message.
            return BadRequest(exp.Message);
        }
    }
    #endregion
}
