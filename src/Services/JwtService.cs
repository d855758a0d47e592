/*
 * Issues access tokens for a user. Both public methods build the same signed-then-encrypted JWT
 * from JwtSettings, with claims from Identity's claims factory plus a mobile-phone claim, and
 * differ only in lifetime. The settings snapshot is taken once per instance, and AccessToken turns
 * the finished token into its serialized string plus the seconds left before expiry.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Entities;
using Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Services;

public class AccessToken
{
    public string access_token { get; set; }
    public string refresh_token { get; set; }
    public string token_type { get; set; }
    public int expires_in { get; set; }

    /// <summary>
    /// refresh_token is not set here and stays null.
    /// </summary>
    public AccessToken(JwtSecurityToken securityToken)
    {
        access_token = new JwtSecurityTokenHandler().WriteToken(securityToken);
        token_type = "Bearer";
        // Measured from the token's UTC expiry at construction time and truncated. For example, a
        // 60-minute lifetime yields about 3599 or 3600.
        expires_in = (int)(securityToken.ValidTo - DateTime.UtcNow).TotalSeconds;
    }
}

public class JwtService : IJwtService, IScopedDependency
{
    private readonly SiteSettings _siteSetting;
    private readonly SignInManager<User> signInManager;

    public JwtService(IOptionsSnapshot<SiteSettings> settings, SignInManager<User> signInManager)
    {
        _siteSetting = settings.Value;
        this.signInManager = signInManager;
    }

    public async Task<AccessToken> GenerateAsync(User user)
    {
        // The secret's UTF-8 bytes become the HMAC-SHA256 signing key.
        var secretKey = Encoding.UTF8.GetBytes(_siteSetting.JwtSettings.SecretKey);
        var signingCredentials =
            new SigningCredentials(new SymmetricSecurityKey(secretKey), SecurityAlgorithms.HmacSha256Signature);

        // Aes128KW wraps with a 128-bit key, so this string must encode to exactly 16 UTF-8 bytes
        // or token creation fails.
        var encryptKey = Encoding.UTF8.GetBytes(_siteSetting.JwtSettings.EncryptKey);
        var encryptingCredentials = new EncryptingCredentials(new SymmetricSecurityKey(encryptKey),
            SecurityAlgorithms.Aes128KW, SecurityAlgorithms.Aes128CbcHmacSha256);

        var claims = await _getClaimsAsync(user);

        var descriptor = new SecurityTokenDescriptor()
        {
            Issuer = _siteSetting.JwtSettings.Issuer,
            Audience = _siteSetting.JwtSettings.Audience,
            IssuedAt = DateTime.Now,
            NotBefore = DateTime.Now.AddMinutes(_siteSetting.JwtSettings.NotBeforeMinutes),
            Expires = DateTime.Now.AddMinutes(_siteSetting.JwtSettings.ExpirationMinutes),
            SigningCredentials = signingCredentials,
            EncryptingCredentials = encryptingCredentials,
            Subject = new ClaimsIdentity(claims)
        };

        var tokenHandler = new JwtSecurityTokenHandler();

        // With EncryptingCredentials set, the signed token is nested inside an encrypted one, so
        // readers need both the encryption key and the signing key.
        var securityToken = tokenHandler.CreateJwtSecurityToken(descriptor);

        return new AccessToken(securityToken);
    }

    public async Task<AccessToken> GenerateKycAsync(User user)
    {
        var secretKey = Encoding.UTF8.GetBytes(_siteSetting.JwtSettings.SecretKey);
        var signingCredentials =
            new SigningCredentials(new SymmetricSecurityKey(secretKey), SecurityAlgorithms.HmacSha256Signature);

        var encryptKey = Encoding.UTF8.GetBytes(_siteSetting.JwtSettings.EncryptKey);
        var encryptingCredentials = new EncryptingCredentials(new SymmetricSecurityKey(encryptKey),
            SecurityAlgorithms.Aes128KW, SecurityAlgorithms.Aes128CbcHmacSha256);

        var claims = await _getClaimsAsync(user);

        var descriptor = new SecurityTokenDescriptor()
        {
            Issuer = _siteSetting.JwtSettings.Issuer,
            Audience = _siteSetting.JwtSettings.Audience,
            IssuedAt = DateTime.Now,
            NotBefore = DateTime.Now.AddMinutes(_siteSetting.JwtSettings.NotBeforeMinutes),
            Expires = DateTime.Now.AddMinutes(_siteSetting.JwtSettings.KycExpirationMinutes),
            SigningCredentials = signingCredentials,
            EncryptingCredentials = encryptingCredentials,
            Subject = new ClaimsIdentity(claims)
        };

        var tokenHandler = new JwtSecurityTokenHandler();

        var securityToken = tokenHandler.CreateJwtSecurityToken(descriptor);

        return new AccessToken(securityToken);
    }

    private async Task<IEnumerable<Claim>> _getClaimsAsync(User user)
    {
        var result = await signInManager.ClaimsFactory.CreateAsync(user);
        // Copies the factory's claims and appends a mobile-phone claim whose value is the user's
        // UserName.
        return new List<Claim>(result.Claims)
        {
            new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone", user.UserName)
        };
    }
}
