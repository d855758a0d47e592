/*
 * Option classes filled from the FcmSettings and SiteSettings:ParbadSettings configuration
 * sections and handed to the FCM and Parbad service registrations.
 */
namespace Symero.Apart.Services.Common;

public class FcmSettings
{
    public string ServiceAccountPath { get; set; }
}

public class ParbadSettings
{
    public bool UseSandBox { get; set; }
    public string ZarinPalMarchantId { get; set; }
    public string ParbadConnectionString { get; set; }
    public string FailPageRedirectAddress { get; set; }
    public string SuccessPageRedirectAddress { get; set; }
}
