/*
 * Issues JWT access tokens through a one-time code sent by SMS. SendOtp and SendKycOtp look up the
 * username and create the user if it is unknown. They store a code of the form "L-" plus a random
 * number, with its creation time, on the User record and text it out. GetToken and GetKycToken
 * then load the same user, check the submitted password against that stored code and its
 * five-minute window, clear the code and ask IJwtService for a token. The User's Otp and
 * OtpCreatedAtUtc fields are the only state linking the two steps, so a send must come before a
 * token request.
 */
using Symero.Apart.Domain.Translation;
using Symero.Apart.Utilities.Utilities;
using Symero.Apart.Services.Services.ShortMessageService;
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Symero.Apart.Presentation.Models.Token;
using Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using WebFramework.Api;
using Symero.Apart.Presentation.Models.Ticket;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class TokenController : BaseController
    {
        /// <summary>
        /// Resolved once in the constructor; every timestamp this controller writes or compares is
        /// Tehran local time taken from it, including the fields whose names end in Utc.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IJwtService _jwtService;
        private readonly Microsoft.AspNetCore.Identity.UserManager<User> _userManager;
        private readonly ISmsSender _smsSender;
        private readonly IWebHostEnvironment _env;
        private readonly string _baseUrl;


        public TokenController(IJwtService jwtService, Microsoft.AspNetCore.Identity.UserManager<User> userManager, ISmsSender smsSender, IWebHostEnvironment env, IConfiguration configuration)
        {


            SiteSettings? siteSettings = configuration.GetSection("SiteSettings").Get<SiteSettings>();
            // Base URL from the SiteSettings configuration section, passed as the second argument
            // of the SMS template in both send actions.
            _baseUrl = siteSettings.BaseUrl;

            _jwtService = jwtService;
            _userManager = userManager;
            _smsSender = smsSender;
            _env = env;
            // Uses the IANA zone id; the lookup throws when the host has no zone under that name,
            // so the controller cannot be constructed there.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        }

        [HttpPost("GetToken")]
        [AllowAnonymous]
        public virtual async Task<ActionResult> GetToken([FromForm] TokenRequest tokenRequest, CancellationToken cancellationToken)
        {
            var utcNow = DateTime.UtcNow;

            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
            AccessToken? result = null;
            // An unknown username gets the same message as a wrong or expired code, so every
            // failure below looks alike to the caller.
            User? user = await _userManager.FindByNameAsync(tokenRequest.username);
            if (user == null)
            {
                throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
            }
            else
            {
                if (_env.IsDevelopment() && tokenRequest.password == "123456")
                {
                    user.Otp = null;
                    user.OtpCreatedAtUtc = null;
                    user.LastLoginAtUtc = iranTime;
                    await _userManager.UpdateAsync(user);
                    result = await _jwtService.GenerateAsync(user);
                    return new JsonResult(result);
                }

                // Null or empty passwords are rejected here, before the prefix check below reads
                // the value.
                if (tokenRequest.password is null || tokenRequest.password == "")
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }

                // Stored codes always begin with "L-" (see SendOtp), so a password without that
                // prefix cannot match and is rejected before any comparison.
                if (!tokenRequest.password!.StartsWith("L-"))
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }

                if (user.Otp == null || user.Otp == "")
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }
                if (user.Otp != tokenRequest.password)
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }
                // Expiry window: a code stored at 10:00 gives 10:05, so a request at 10:04 passes
                // and one at 10:06 is rejected. When OtpCreatedAtUtc is null the lifted comparison
                // yields false and this check does not reject.
                if (user.OtpCreatedAtUtc?.AddMinutes(5) < iranTime)
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }

                // Clearing the code before issuing the token makes it single-use: a second request
                // with the same code finds Otp null and fails the check above.
                user.Otp = null;
                user.OtpCreatedAtUtc = null;
                user.LastLoginAtUtc = iranTime;
                await _userManager.UpdateAsync(user);
                result = await _jwtService.GenerateAsync(user);
                return new JsonResult(result);
            }
        }
        [HttpPost("GetKycToken")]
        [AllowAnonymous]
        public virtual async Task<ActionResult> GetKycToken([FromForm] TokenRequest tokenRequest, CancellationToken cancellationToken)
        {
            var utcNow = DateTime.UtcNow;
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);


            AccessToken? result = null;
            User? user = await _userManager.FindByNameAsync(tokenRequest.username);
            if (user == null)
            {
                throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
            }
            else if (user.NationalCode == null || user.NationalCode.Length == 0)
            {
                // A KYC token requires a national code already bound to the user, which SendKycOtp
                // stores.
                throw new BadRequestException("کد ملی با شماره مطابقت ندارد. ");
            }
            else
            {
                if (_env.IsDevelopment() && tokenRequest.password == "123456")
                {
                    user.Otp = null;
                    user.OtpCreatedAtUtc = null;
                    user.LastLoginAtUtc = iranTime;
                    await _userManager.UpdateAsync(user);
                    result = await _jwtService.GenerateKycAsync(user);
                    return new JsonResult(result);
                }

                if (tokenRequest.password is null || tokenRequest.password == "")
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }

                if (!tokenRequest.password!.StartsWith("L-"))
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }

                if (user.Otp == null || user.Otp == "")
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }
                if (user.Otp != tokenRequest.password)
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }
                if (user.OtpCreatedAtUtc?.AddMinutes(5) < iranTime)
                {
                    throw new BadRequestException("نام کاربری یا رمز عبور اشتباه است");
                }

                user.Otp = null;
                user.OtpCreatedAtUtc = null;
                user.LastLoginAtUtc = iranTime;
                await _userManager.UpdateAsync(user);
                // Same checks and cleanup as GetToken; only the token comes from GenerateKycAsync.
                result = await _jwtService.GenerateKycAsync(user);
                return new JsonResult(result);
            }
        }

        [HttpPost("SendOtp")]
        [AllowAnonymous]
        public virtual async Task<ActionResult> SendOtp([FromBody] string username, CancellationToken cancellationToken)
        {


            try
            {
                // A number in the six-digit range; the stored and texted code is "L-" plus it, for
                // example "L-483920", the form GetToken requires.
                var rawOtp = $"{RandomGenerator.Generate(100000, 999999)}";
                var otp = "L-" + rawOtp;

                var utcNow = DateTime.UtcNow;
                var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
                User? user = await _userManager.FindByNameAsync(username);
                if (user == null)
                {

                    // Unknown usernames are registered here with the code already set, so the
                    // first code request also creates the account.
                    var newUser = new User()
                    {
                        Otp = otp,
                        OtpCreatedAtUtc = iranTime,
                        UserName = username,
                        Gender = 1,
                        CreatedAtUtc = iranTime,

                    };

                    _userManager.CreateAsync(newUser, "Placeholder#Pass1").GetAwaiter().GetResult();


                }
                else
                {
                    user.Otp = otp;
                    user.OtpCreatedAtUtc = iranTime;

                    // Overwrites any earlier code and restarts the five-minute window, so only the
                    // most recently sent code is accepted.
                    var result = await _userManager.UpdateAsync(user);

                    if (!result.Succeeded)
                    {
                        return BadRequest("User update failed.");
                    }
                }

                // Template arguments: {0} is the prefixed code, {1} the site base URL, {2} the
                // bare digits.
                var otpMessage = string.Format(Translate.login_otp_template, otp, _baseUrl, rawOtp);

                await _smsSender.SendAsync(2959, "SendOtp", username, otpMessage);

                return Ok();
            }
            catch (Exception)
            {
                // Any failure in the block, including the SMS call, reaches the caller as the
                // user_restrictions message, so the response does not show which step failed.
                throw new BadRequestException(Translate.user_restrictions);
            }


        }
        [HttpPost("SendKycOtp")]
        [AllowAnonymous]
        public virtual async Task<ActionResult> SendKycOtp([FromBody] SendKycOtpRequestModel request, CancellationToken cancellationToken)
        {


            try
            {
                var rawOtp = $"{RandomGenerator.Generate(100000, 999999)}";
                var otp = "L-" + rawOtp;

                var utcNow = DateTime.UtcNow;
                var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
                // A missing national code is rejected before any lookup or write.
                if (request.nationalCode == null)
                {
                    throw new BadRequestException("کد ملی با شماره مطابقت ندارد.");
                }
                User? user = await _userManager.FindByNameAsync(request.username);

                if (user == null)
                {

                    var newUser = new User()
                    {
                        Otp = otp,
                        OtpCreatedAtUtc = iranTime,
                        UserName = request.username,
                        Gender = 1,
                        NationalCode = request.nationalCode,
                        CreatedAtUtc = iranTime,

                    };

                    _userManager.CreateAsync(newUser, "Placeholder#Pass1").GetAwaiter().GetResult();
                    // Points user at the created record so the SMS call below reads its Id.
                    user = newUser;


                }
                else
                {
                    // An existing user bound to a different national code is refused; a user with
                    // no national code has the request's code bound below.
                    if (!string.IsNullOrEmpty(user.NationalCode) && user.NationalCode != request.nationalCode)
                    {
                        throw new BadRequestException("کد ملی با شماره مطابقت ندارد.");
                    }
                    user.Otp = otp;
                    user.OtpCreatedAtUtc = iranTime;
                    if (string.IsNullOrEmpty(user.NationalCode))
                    {
                        user.NationalCode = request.nationalCode;
                    }
                    var result = await _userManager.UpdateAsync(user);

                    if (!result.Succeeded)
                    {
                        return BadRequest("User update failed.");
                    }
                }

                var otpMessage = string.Format(Translate.login_otp_template, otp, _baseUrl, rawOtp);

                // Unlike SendOtp, this passes the user's Id as the first argument.
                await _smsSender.SendAsync(user.Id, "SendKycOtp", request.username, otpMessage);

                return Ok();
            }
            catch (Exception)
            {
                // This also replaces the national-code mismatch errors thrown inside the try, so
                // callers receive the user_restrictions message for those as well.
                throw new BadRequestException(Translate.user_restrictions);
            }


        }
    }
}
