using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WebFramework.Api;

/// <summary>
/// Base of the app's API controllers: every action needs a signed-in user unless it says
/// [AllowAnonymous].
/// </summary>
[ApiController]
[Authorize]
[Route("api/v{version:apiVersion}/[controller]")]
public class BaseController : ControllerBase
{
}
