/*
 * Returns the service factors for the calling user: the current user is resolved, passed to the
 * service-factor service, and its result is sent back as a 200 OK response.
 */
using System;
using System.Threading;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Symero.Apart.Services.Services.ServiceFactor;
using Symero.Apart.Utility;
using Symero.Apart.Utility.ControllerServices;
using WebFramework.Api;
using Parbad;
using Symero.Apart.Utility.Exceptions;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public partial class ServiceFactorController : BaseController
{
    public async Task<IActionResult> GetAllServiceFactors(CancellationToken cancellationToken)
    {
        try
        {
            var user = await userService.GetCurrentUser();
            var serviceFactors = await serviceFactorServices.GetAllServiceFactors(user);
            return Ok(serviceFactors);
        }
        catch (Exception)
        {
            // Rethrows with the original stack trace, so the exception propagates unchanged.
            throw;
        }
    }
}
