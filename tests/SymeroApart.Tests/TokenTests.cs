/*
 * Tests of sign-in with one-time codes. A code is requested through SendOtp or SendKycOtp, read
 * back from the last SMS the fixture recorded for that mobile, and exchanged for a bearer token.
 * The token is checked with the app's own JWT bearer settings. The tests also show that wrong,
 * reused, aged, misrouted or mismatched codes and national codes are refused with BadRequest.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Entities;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class TokenTests(AppFixture app)
{
    [Fact]
    public async Task SignInBySmsCodeGivesATokenTheApiAccepts()
    {
        // This is checked before sign-in, so the later success shows it is the token that opens
        // the endpoint.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("api/v1/Profile")).StatusCode);

        var client = await app.SignInAsync("00989120000001");

        var profile = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Profile"));
        Assert.Equal("00989120000001", (string)profile["username"]);
        // These are the validation parameters registered for the default JWT bearer scheme. The
        // token is validated with the same rules the API applies, and its mobile-phone claim is
        // then read from the resulting principal.
        var bearer = app.Services.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get(JwtBearerDefaults.AuthenticationScheme);
        var claims = new JwtSecurityTokenHandler().ValidateToken(client.DefaultRequestHeaders.Authorization!.Parameter, bearer.TokenValidationParameters, out _);
        Assert.Equal("00989120000001", claims.FindFirst(ClaimTypes.MobilePhone)?.Value);
    }

    [Fact]
    public async Task WrongUsedOrOldCodesAreRefused()
    {
        const string mobile = "00989120000002";
        await app.CreateClient().PostAsJsonAsync("api/v1/Token/SendOtp", mobile);
        var code = AppFixture.CodeIn(AppFixture.LastSms(mobile));

        // The wrong code always differs from the real one: if the sent code happens to be
        // L-000000, L-000001 is used instead.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetTokenAsync(mobile, code == "L-000000" ? "L-000001" : "L-000000")).StatusCode);
        // Dropping the first two characters gives a code without its leading part, which is
        // refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetTokenAsync(mobile, code.Substring(2))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await app.GetTokenAsync(mobile, code)).StatusCode);
        // The same code is refused on a second use, after it has already produced one token.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetTokenAsync(mobile, code)).StatusCode);

        await app.CreateClient().PostAsJsonAsync("api/v1/Token/SendOtp", mobile);
        code = AppFixture.CodeIn(AppFixture.LastSms(mobile));
        using (var scope = app.Services.CreateScope())
        {
            var users = app.Service<UserManager<User>>(scope);
            var user = await users.FindByNameAsync(mobile);
            // Moving the stored creation time back six minutes ages the code without waiting, and
            // the refusal below follows from that. The null-forgiving Value assumes SendOtp has
            // set the time.
            user.OtpCreatedAtUtc = user.OtpCreatedAtUtc!.Value.AddMinutes(-6);
            await users.UpdateAsync(user);
        }
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetTokenAsync(mobile, code)).StatusCode);
        // A valid code that was sent to one mobile is refused when presented for a different
        // username.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetTokenAsync("00989129999999", code)).StatusCode);
    }

    [Fact]
    public async Task KycCodeSignsInWithANationalCodeThatMustMatch()
    {
        const string mobile = "00989120000003";
        var client = app.CreateClient();
        await client.PostAsJsonAsync("api/v1/Token/SendOtp", mobile);
        // A code from the plain SendOtp flow is refused by the GetKycToken route. Only the code
        // sent by SendKycOtp is accepted there.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.GetTokenAsync(mobile, AppFixture.CodeIn(AppFixture.LastSms(mobile)), "GetKycToken")).StatusCode);

        var sent = await client.PostAsJsonAsync("api/v1/Token/SendKycOtp", new { username = mobile, nationalCode = "0012345679" });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var token = await AppFixture.JsonAsync(await app.GetTokenAsync(mobile, AppFixture.CodeIn(AppFixture.LastSms(mobile)), "GetKycToken"));
        Assert.Equal("Bearer", (string)token["token_type"]);

        // The same mobile with a different national code is refused, after the first national code
        // was accepted.
        var other = await client.PostAsJsonAsync("api/v1/Token/SendKycOtp", new { username = mobile, nationalCode = "1234567891" });
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
    }
}
