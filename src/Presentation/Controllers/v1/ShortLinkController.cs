/*
 * Turns short payment links under "sl/p/{id}" into redirects to the full payment endpoint, using a
 * base API URL read from configuration once, when the controller is built.
 */
using Asp.Versioning;
using Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Data;
using Symero.Apart.Data.Repositories;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
[Route("sl")]
public class ShortLinkController : WebFramework.Api.BaseController
{
    private readonly string _baseApiUrl;

    public ShortLinkController(IConfiguration configuration)
    {
        // Binds the "SiteSettings" section to SiteSettings so its BaseApiUrl can prefix every
        // redirect.
        var siteSetting = configuration.GetSection("SiteSettings").Get<SiteSettings>();
        _baseApiUrl = siteSetting.BaseApiUrl;
    }

    /// <summary>
    /// Short link for pay with payment display id
    /// </summary>
    [HttpGet("p/{PaymentDisplayId}")]
    [AllowAnonymous]
    public virtual async Task<IActionResult> ShortLinkPay(long PaymentDisplayId, CancellationToken cancellationToken)
    {
        // For id 42, the target ends in "/api/v1/Payment/Pay/42".
        var redirect = $"{_baseApiUrl}/api/v1/Payment/Pay/{PaymentDisplayId}";
        // Redirect sends a 302 temporary redirect.
        return Redirect(redirect);
    }
}
