/*
 * Manages device registrations for push notifications for the signed-in user. CreateToken returns
 * the user's matching active token if there is one; otherwise it soft-deletes all of the user's
 * active tokens, creates or updates the device record, and adds the new token, so a user ends up
 * with a single active token. DeleteTokensByDeviceId soft-deletes the user's tokens for one
 * device. Two GET actions send fixed test messages to the current user through the push
 * notification service. Created, updated and deleted timestamps are taken as Tehran local time and
 * stored in the fields whose names end in AtUtc.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Device;
using Symero.Apart.Domain.PushNotification;
using Symero.Apart.Presentation.Models.Notification;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

/// <summary>
/// مدیریت توکن‌های Push Notification
/// </summary>
[ApiVersion("1")]
public class PushNotificationController : BaseController
{
    /// <summary>
    /// Resolved once per controller instance from the "Asia/Tehran" zone id and used to convert the
    /// current UTC time for every stored timestamp.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<User> _userRepository;

    private readonly IRepository<Domain.PushNotification.PushNotification> _pushNotificationRepository;
    private readonly IRepository<PushNotificationToken> _pushNotificationTokenRepository;
    private readonly IRepository<Device> _deviceRepository;
    private readonly Services.PushNotification.IPushNotificationService _pushNotificationService;

    /// <summary>
    /// مدیریت توکن‌های Push Notification
    /// </summary>
    /// <param name="userRepository"></param>
    /// <param name="pushNotificationRepository"></param>
    /// <param name="deviceRepository"></param>
    /// <param name="pushNotificationTokenRepository"></param>
    public PushNotificationController(IRepository<Domain.PushNotification.PushNotification> pushNotificationRepository,
        IRepository<Device> deviceRepository, IRepository<User> userRepository,
        IRepository<PushNotificationToken> pushNotificationTokenRepository,
        Services.PushNotification.IPushNotificationService pushNotificationService)
    {
        _userRepository = userRepository;
        _pushNotificationRepository = pushNotificationRepository;
        _pushNotificationTokenRepository = pushNotificationTokenRepository;
        _deviceRepository = deviceRepository;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");

        _pushNotificationService = pushNotificationService;
    }

    #region - Device -

    /// <summary>
    /// حذف توکن
    /// </summary>
    /// <param name="deviceId">شناسه دستگاه (یونیک)</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpDelete("device/{deviceId}")]
    [ProducesResponseType(typeof(ApiResult), StatusCodes.Status200OK)]
    public async Task<IActionResult> DeleteTokensByDeviceId(string deviceId, CancellationToken cancellationToken)
    {
        var utcTime = DateTime.UtcNow;
        // The converted Tehran time, not the UTC value, is what gets written into DeletedAtUtc
        // below.
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, _iranTimeZone);

        // Rejects a null or empty device id before any database access.
        if (string.IsNullOrEmpty(deviceId))
        {
            return BadRequest("شناسه دستگاه یافت نشد.");
        }

        var userIdString = HttpContext.User.Identity.GetUserId();
        // The identity claim must parse as an int here, because tokens and devices store the user
        // id as an int; a non-numeric claim raises a bad-request error.
        var parseStatus = int.TryParse(userIdString, out var userId);
        if (!parseStatus)
        {
            throw new BadRequestException("خطا در دریافت کاربر");
        }

        // Only tokens belonging to both this device and the current user that are still active are
        // matched, so another user's tokens on the same device stay untouched.
        var tokens = await _pushNotificationTokenRepository.Table
            .Where(pnt => pnt.DeviceId == deviceId && pnt.UserId == userId && !pnt.IsDeleted)
            .ToListAsync();

        if (tokens.Any())
        {
            foreach (var token in tokens)
            {
                token.IsDeleted = true;
                token.DeletedAtUtc = iranTime;
            }

            // Rows are marked deleted rather than removed, and with no matching tokens the call
            // still returns OK without writing.
            await _pushNotificationTokenRepository.UpdateRangeAsync(tokens, cancellationToken);
        }

        return Ok();
    }

    /// <summary>
    /// ثبت توکن جدید برای دریافت اعلان
    /// </summary>
    /// <param name="tokenDto">اطلاعات توکن و دستگاه</param>
    /// <param name="cancellationToken"></param>
    /// <returns>توکن ایجاد شده</returns>
    [HttpPost]
    [ProducesResponseType(typeof(ApiResult<PushNotificationTokenResponseDto>), StatusCodes.Status201Created)]
    public async Task<IActionResult> CreateToken([FromBody] PushNotificationTokenCreateApiRequestModel tokenDto, CancellationToken cancellationToken)
    {
        var utcTime = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, _iranTimeZone);

        // A null body is turned into a bad-request error instead of failing later on
        // tokenDto.Token.
        if (tokenDto == null)
        {
            throw new BadRequestException("خطا در تحلیل داده ها");
        }

        var userIdString = HttpContext.User.Identity.GetUserId();
        var parseStatus = int.TryParse(userIdString, out var userId);
        if (!parseStatus)
        {
            throw new BadRequestException("خطا در دریافت کاربر");
        }

        // Soft-deleted tokens are left out, so re-registering a token that was deleted stores it
        // again as the active one.
        var existingToken = await _pushNotificationTokenRepository.TableNoTracking.FirstOrDefaultAsync(p => p.Token == tokenDto.Token && p.UserId == userId && !p.IsDeleted);
        // When the same token is already active for this user, it is returned as is and neither
        // the device record nor any other token is changed.
        if (existingToken != null)
        {
            var tokenDtoResult = new PushNotificationTokenResponseDto
            {
                Id = existingToken.Id,
                DeviceId = existingToken.DeviceId,
                Token = existingToken.Token,
                Type = existingToken.Type,
                CreatedAtUtc = existingToken.CreatedAtUtc
            };

            return Ok(tokenDtoResult);
        }

        // Order matters: the user's old active tokens are soft-deleted first, then the device row
        // is written, and only then is the new token added, so the new one is the only active
        // token left for this user.
        await DeleteExistingTokens(tokenDto, userId, cancellationToken);
        await UpsertDevice(tokenDto, userId, cancellationToken);

        var token = new PushNotificationToken
        {
            UserId = userId,
            DeviceId = tokenDto.DeviceId,
            Token = tokenDto.Token,
            Type = tokenDto.Type,
            CreatedAtUtc = iranTime
        };

        // The new token's CreatedAtUtc holds Tehran local time, the same as the other timestamps
        // here.
        await _pushNotificationTokenRepository.AddAsync(token, cancellationToken);

        // The response is built from the entity after AddAsync rather than from tokenDto, so its
        // Id is whatever the entity holds once the add returns.
        var result = new PushNotificationTokenResponseDto
        {
            Id = token.Id,
            DeviceId = token.DeviceId,
            Token = token.Token,
            Type = token.Type,
            CreatedAtUtc = token.CreatedAtUtc
        };


        return Ok(result);
    }

    /// <summary>
    /// Sends a fixed title and body to the current user; any failure, including a missing user row,
    /// is returned as a bad request carrying the exception message.
    /// </summary>
    [HttpGet("SendMessageForUser")]
    public async Task<IActionResult> SendMessageForUser(CancellationToken cancellationToken)
    {
        try
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

            await _pushNotificationService.SendNotificationToUserAsync(user.Id, "سلام!", "سلام خوبی من برنامه نویس هشتم");
            return Ok();
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    /// <summary>
    /// Same as SendMessageForUser but with a fixed image address passed to the service alongside
    /// the title and body.
    /// </summary>
    [HttpGet("SendMessageForUserWithImage")]
    public async Task<IActionResult> SendMessageForUserWithImage(CancellationToken cancellationToken)
    {
        try
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

            await _pushNotificationService.SendNotificationWithImageToUserAsync(user.Id, "سلام!", "ما میتوانیم تبلیغات هوشمند رسانه ای داشته باشیم", "https://media.example/storage/content/setting/categories/20250514-093521-3303807.jpg");
            return Ok();
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    #endregion


    #region - Utilities -

    /// <summary>
    /// The device is looked up by DeviceId alone, not by user, so a device id that is registered
    /// again under another account is moved to that account.
    /// </summary>
    private async Task UpsertDevice(PushNotificationTokenCreateApiRequestModel tokenDto, int userId, CancellationToken cancellationToken)
    {
        var utcTime = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, _iranTimeZone);

        var device = await _deviceRepository.Table
            .FirstOrDefaultAsync(d =>
                d.DeviceId == tokenDto.DeviceId);

        if (device is not null)
        {
            // An existing device row has its owner and all descriptive fields overwritten from the
            // request, and only UpdatedAtUtc is stamped; CreatedAtUtc keeps its first value.
            device.UserId = userId;
            device.PackageName = tokenDto.PackageName;
            device.AppVersion = tokenDto.AppVersion;
            device.DeviceModel = tokenDto.DeviceModel;
            device.Manufacturer = tokenDto.Manufacturer;
            device.OperatingSystem = tokenDto.OperatingSystem;
            device.OperatingSystemVersion = tokenDto.OperatingSystemVersion;
            device.UpdatedAtUtc = iranTime;
            await _deviceRepository.UpdateAsync(device, cancellationToken);
        }
        else
        {
            var newDevice = new Device
            {
                UserId = userId,
                DeviceId = tokenDto.DeviceId,
                PackageName = tokenDto.PackageName,
                AppVersion = tokenDto.AppVersion,
                DeviceModel = tokenDto.DeviceModel,
                Manufacturer = tokenDto.Manufacturer,
                OperatingSystem = tokenDto.OperatingSystem,
                OperatingSystemVersion = tokenDto.OperatingSystemVersion,
                CreatedAtUtc = iranTime
            };

            await _deviceRepository.AddAsync(newDevice, cancellationToken);
        }
    }

    /// <summary>
    /// Soft-deletes every active token of the user on every device, not only the device in the
    /// request, and stamps each one with the same Tehran time.
    /// </summary>
    private async Task DeleteExistingTokens(PushNotificationTokenCreateApiRequestModel tokenDto, int userId, CancellationToken cancellationToken)
    {
        var utcTime = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, _iranTimeZone);

        var existingTokens = await _pushNotificationTokenRepository.Table
            .Where(pnt => pnt.UserId == userId && !pnt.IsDeleted)
            .ToListAsync(cancellationToken);

        // With no active tokens, nothing is written.
        if (existingTokens.Any())
        {
            foreach (var token in existingTokens)
            {
                token.IsDeleted = true;
                token.DeletedAtUtc = iranTime;
            }

            await _pushNotificationTokenRepository.UpdateRangeAsync(existingTokens, cancellationToken);
        }
    }

    #endregion
}
