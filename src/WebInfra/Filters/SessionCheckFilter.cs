using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Symero.Apart.WebInfra.Filters;

/// <summary>
/// Sends admin panel requests without a signed-in session (set by AdminController) to the
/// sign-in page.
/// </summary>
public class SessionCheckFilter : IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        if (string.IsNullOrEmpty(context.HttpContext.Session.GetString("UserSession")))
            context.Result = new RedirectResult("/Admin/Index");
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
