/*
 * Holds configuration values grouped by concern: site and API base addresses, admin mobile
 * numbers, JWT token parameters, the ParbadSettings type from the imported namespace, and an
 * InaxSettings endpoint with its credentials and callback. The nested classes are plain property
 * bags with no logic.
 */
using Symero.Apart.Services.Common;

namespace Common;

public class SiteSettings
{
    public string BaseUrl { get; set; }
    public string BaseApiUrl { get; set; }
    public string[] AdminMobileNumbers { get; set; }
    public string EmergencyKey { get; set; }
    public JwtSettings JwtSettings { get; set; }
    public ParbadSettings ParbadSettings { get; set; }
    public InaxSettings InaxSettings { get; set; }
}

public class JwtSettings
{
    public string SecretKey { get; set; }
    public string EncryptKey { get; set; }
    public string Issuer { get; set; }
    public string Audience { get; set; }
    /// <summary>
    /// NotBeforeMinutes, ExpirationMinutes and KycExpirationMinutes all count minutes, and nothing
    /// here sets a default, so any that are left unset read as zero.
    /// </summary>
    public int NotBeforeMinutes { get; set; }
    public int ExpirationMinutes { get; set; }
    public int KycExpirationMinutes { get; set; }
}

public class InaxSettings
{
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Callback { get; set; }
}
