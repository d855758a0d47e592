/*
 * An HTTP GET endpoint on the versioned ServiceFactorController takes a tracking id and runs a
 * query handler over the controller's service factor service and mapper. It returns the resulting
 * view models with 200, or the handler's message with 400.
 */
using App.Domain.Core.Services.Interface;
using App.Domain.DTO;
using Asp.Versioning;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Symero.Apart.Services.Note.Commands;
using Symero.Apart.Services.Note.Queries;
using Symero.Apart.Services.ServiceFactor.Commands;
using Symero.Apart.Services.ServiceFactor.Queries;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public partial class ServiceFactorController : BaseController
    {
        [HttpGet("[action]")]
        public async Task<IActionResult> GetWithHousingInformation(string trackingId, CancellationToken cancellationToken)
        {
            var user = await _userService.GetById(CurrentUserId, cancellationToken);

            // A new handler is created on every request from the controller's injected service and
            // mapper.
            GetServiceFactorForHousingInformationQueryHandler queryHandler =
                new(_servicefactorService, _mapper);
            GetServiceFactorForHousingInformationQuery query =
                new(trackingId);
            var response = await queryHandler.HandleAsync(query, cancellationToken);
            // A failed result becomes a 400 carrying the handler's message; exceptions thrown by
            // the handler are not caught here.
            if (response.IsSuccess)
            {
                List<ServiceFactorViewModel> data = response.Data;

                // An empty list still counts as success and is returned as 200 with an empty
                // array.
                return Ok(data);
            }
            else
                return BadRequest(response.Message);
        }
    }
}
