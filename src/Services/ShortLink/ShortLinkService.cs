/*
 * Builds short payment links from the BaseApiUrl in the SiteSettings configuration section, which
 * is read once when the service is constructed.
 */
using Common;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;

namespace Symero.Apart.Services.ShortLink;

public class ShortLinkService : IShortLinkService, ISingletonDependency
{
    private readonly string _baseApiUrl;
    public ShortLinkService(IConfiguration configuration)
    {
        SiteSettings siteSettings = configuration.GetSection("SiteSettings").Get<SiteSettings>();
        _baseApiUrl = siteSettings.BaseApiUrl;

    }
    /// <summary>
    /// A display id of 42 yields "{BaseApiUrl}/sl/p/42".
    /// </summary>
    public string getShortLinkFromUserPayment(long userPaymentDisplayId)
    {
        return $"{_baseApiUrl}/sl/p/{userPaymentDisplayId}";
    }
}
