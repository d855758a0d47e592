using System.Security.Claims;
using System.Security.Principal;

namespace Common;

public static class IdentityExtensions
{
    /// <summary>
    /// The signed-in user's id as text, from the NameIdentifier claim of the token.
    /// </summary>
    public static string GetUserId(this IIdentity identity)
    {
        return (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
    }
}
