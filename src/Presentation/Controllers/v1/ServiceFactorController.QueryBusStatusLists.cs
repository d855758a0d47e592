/*
 * Exposes four GET endpoints, and each one lists the service requests in one fixed status (2, 3, 4
 * or 5) for the calling worker. Each action reads the caller's NameIdentifier claim and asks
 * InfraQueryBus for the hashed user id that it maps to. It then loads that user through
 * ReadQueryBus and sends a ServiceFactorsGetListQuery filtered by the status and by the user's
 * TypeId. The steps must run in this order, because the list filter needs the loaded user. Every
 * exception is caught and returned as a 400 carrying the exception message.
 */
using Asp.Versioning;
using Symero.Apart.Presentation.Models.Parameters;
using Symero.Apart.Presentation.Models.Requests.ServiceFactor;
using Symero.Apart.Presentation.Models.ViewModels.ServiceFactor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Symero.APart.Utility.DateTool;
using Swashbuckle.AspNetCore.Annotations;
using Symero.APart.Utility.ExceptionsTool;
using WebFramework.Api;
using Symero.APart.Utility.CryptographyTool;
using Symero.APart.Domain.AppServices.ServiceFactor.Command;
using Symero.APart.Domain.AppServices.ServiceFactor.Query;
using Symero.APart.Utility.Messengers;
using Symero.APart.Services.IPaymentGateway;
using Parbad;
using Constants = Symero.APart.Domain.Aggregates.ServiceFactors.Constants;
using Symero.APart.Domain.AppServices.User.Query;
using Symero.APart.Domain.AppServices.UserManagement.Query;
using Symero.APart.Domain.AppServices.CableTv.Query;
using Symero.APart.Domain.AppServices.Infra.Query;
using Symero.APart.Domain.AppServices.File.Query;
using Symero.APart.Domain.AppServices.Notification.Message.Query.GetList;
#nullable disable
namespace Symero.Apart.Presentation.Controllers.v1;
public partial class ServiceFactorController : BaseController
{
    /// <summary>
    /// Returns the status-2 requests limited to the caller's TypeId, as a 200 with the query result
    /// or a 400 with an error message.
    /// </summary>
    [HttpGet("Worker/Request/All/StatusTwo")]
    [SwaggerOperation(Summary = "گرفتن لیست درخواست هایی که وضعیتشون 2 است")]
    public async Task<IActionResult> GetAllRequestStatusTwo(CancellationToken cancellationToken)
    {
        var trackingId = string.Empty;
        try
        {
            // The tracking id comes from the NameIdentifier claim, and if that claim is absent
            // FindFirstValue gives null, which is passed on to the lookup unchanged.
            trackingId = HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The current UTC time is sent along with the tracking id, so the lookup receives the
            // moment of this request.
            var userId = await InfraQueryBus.SendAsync(
                new GetUserHashedIdByTrackingIdHashedQuery(
                    trackingId,
                    DateTimeOffset.UtcNow), cancellationToken);
            // The loaded user is used only for its TypeId, which limits the list to the caller's
            // type.
            var user = await ReadQueryBus.SendAsync(new GetUserByIdQuery(userId), cancellationToken);
            // The query takes the fixed values 300 and 1, two empty Guid sets, an empty string and
            // the text "1". Its date window is computed per call as fifty years either side of
            // now, so a request made in year Y spans Y-50 to Y+50. It also takes the status list
            // [2] and a type list holding only the caller's TypeId.
            return Ok(await ReadQueryBus.SendAsync(
                new ServiceFactorsGetListQuery(300, 1,  Enumerable.Empty<Guid>(), Enumerable.Empty<Guid>(), string.Empty, "1", DateTime.UtcNow.AddYears(-50), DateTime.UtcNow.AddYears(50), [2],[user.TypeId]), cancellationToken));
        }
        catch (ManagerException ex)
        {
            // This handler and the two below produce the same 400 response with the exception's
            // message text.
            return BadRequest(ex.Message);
        }
        catch (AggregateException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            // The general handler must stay last, because C# rejects a catch for a base type that
            // comes before a catch for a type derived from it.
            return BadRequest(ex.Message);
        }
    }
    /// <summary>
    /// Same flow as the status-2 action, with the status filter set to [3].
    /// </summary>
    [HttpGet("Worker/Request/All/StatusThree")]
    [SwaggerOperation(Summary = "گرفتن لیست درخواست هایی که وضعیتشون 3 است")]
    public async Task<IActionResult> GetAllRequestStatusThree(CancellationToken cancellationToken)
    {
        var trackingId = string.Empty;
        try
        {
            trackingId = HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            var userId = await InfraQueryBus.SendAsync(
                new GetUserHashedIdByTrackingIdHashedQuery(
                    trackingId,
                    DateTimeOffset.UtcNow), cancellationToken);
            var user = await ReadQueryBus.SendAsync(new GetUserByIdQuery(userId), cancellationToken);
            // Only the status list [3] differs from the status-2 query.
            return Ok(await ReadQueryBus.SendAsync(
                new ServiceFactorsGetListQuery(300, 1, Enumerable.Empty<Guid>(), Enumerable.Empty<Guid>(), string.Empty, "1", DateTime.UtcNow.AddYears(-50), DateTime.UtcNow.AddYears(50), [3], [user.TypeId]), cancellationToken));
        }
        catch (ManagerException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (AggregateException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Same flow as the status-2 action, with the status filter set to [4].
    /// </summary>
    [HttpGet("Worker/Request/All/StatusFour")]
    [SwaggerOperation(Summary = "گرفتن لیست درخواست هایی که وضعیتشون 4 است")]
    public async Task<IActionResult> GetAllRequestStatusFour(CancellationToken cancellationToken)
    {
        var trackingId = string.Empty;
        try
        {
            trackingId = HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            var userId = await InfraQueryBus.SendAsync(
                new GetUserHashedIdByTrackingIdHashedQuery(
                    trackingId,
                    DateTimeOffset.UtcNow), cancellationToken);
            var user = await ReadQueryBus.SendAsync(new GetUserByIdQuery(userId), cancellationToken);
            return Ok(await ReadQueryBus.SendAsync(
                new ServiceFactorsGetListQuery(300, 1, Enumerable.Empty<Guid>(), Enumerable.Empty<Guid>(), string.Empty, "1", DateTime.UtcNow.AddYears(-50), DateTime.UtcNow.AddYears(50), [4], [user.TypeId]), cancellationToken));
        }
        catch (ManagerException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (AggregateException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
    /// <summary>
    /// Same flow as the status-2 action, with the status filter set to [5].
    /// </summary>
    [HttpGet("Worker/Request/All/StatusFive")]
    [SwaggerOperation(Summary = "گرفتن لیست درخواست هایی که وضعیتشون 5 است")]
    public async Task<IActionResult> GetAllRequestStatusFive(CancellationToken cancellationToken)
    {
        var trackingId = string.Empty;
        try
        {
            trackingId = HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            var userId = await InfraQueryBus.SendAsync(
                new GetUserHashedIdByTrackingIdHashedQuery(
                    trackingId,
                    DateTimeOffset.UtcNow), cancellationToken);
            var user = await ReadQueryBus.SendAsync(new GetUserByIdQuery(userId), cancellationToken);
            // The date window is again taken from the clock at request time, so two calls made
            // moments apart send slightly different bounds.
            return Ok(await ReadQueryBus.SendAsync(
                new ServiceFactorsGetListQuery(300, 1, Enumerable.Empty<Guid>(), Enumerable.Empty<Guid>(), string.Empty, "1", DateTime.UtcNow.AddYears(-50), DateTime.UtcNow.AddYears(50), [5], [user.TypeId]), cancellationToken));
        }
        catch (ManagerException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (AggregateException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
