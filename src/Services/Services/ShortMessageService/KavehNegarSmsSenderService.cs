/*
 * Sends text messages through the Kavenegar API and meters them against a building's SMS purchase
 * quota. SendAsync calls the API first and then stores a SendSms record of what was sent.
 * validateSendingSms works on its own: it finds the building's latest SmsPurchase, grants a gift
 * purchase when there is none, and otherwise takes one message off the remaining count while the
 * purchase is neither exhausted nor expired. The two methods share only the fixed API key and
 * sender line.
 */
using Common;
using Common.Exceptions;
using Kavenegar;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Product;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.Notification;


namespace Symero.Apart.Services.Services.ShortMessageService;

public class KavehNegarSmsSenderService : ISmsSender, IScopedDependency
{
    private readonly IRepository<SendSms> _sendSmsRepository;
    /// <summary>
    /// A new KavenegarApi client is built from this key on every SendAsync call.
    /// </summary>
    string _apiKey = "YOUR_KAVENEGAR_API_KEY";
    /// <summary>
    /// Used both as the API sender line and as the Sender stored on each SendSms record.
    /// </summary>
    string _senderLine = "0000000000";
    bool _isSend = true;
    /// <summary>
    /// Purchase timestamps and expiry checks all use Tehran local time, even though the property is
    /// named CreatedAtUtc, so both sides of the comparison stay in the same zone.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<SmsPurchase> _smsPurchaseRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly INotificationService _notificationService;




    public KavehNegarSmsSenderService(IRepository<SendSms> sendSmsRepository,
                                      IRepository<Product> productRepository,
                                      IRepository<SmsPurchase> smsPurchaseRepository,
                                      IRepository<Building> buildingRepository, INotificationService notificationService)
    {
        _sendSmsRepository = sendSmsRepository;
        _smsPurchaseRepository = smsPurchaseRepository;
        _buildingRepository = buildingRepository;
        // The time zone is resolved by its IANA id once per instance; the lookup throws if the
        // host cannot resolve that id, so the service cannot be constructed there.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        _productRepository = productRepository;
        _notificationService = notificationService;
    }

    /// <summary>
    /// The record is written only after Send returns; if the API call throws, nothing is stored and
    /// the exception reaches the caller. It returns true whenever both steps complete.
    /// </summary>
    public async Task<bool> SendAsync(int user_id, string action, string destination, string message, string? buildingId = null)
    {

        var api = new KavenegarApi(_apiKey);
        await api.Send(_senderLine, destination, message);

        await _sendSmsRepository.AddAsync(new SendSms
        {
            BuildingId = buildingId,
            Sender = _senderLine,
            Reciver = destination,
            Message = message
        });

        return true;
    }

    /// <summary>
    /// Returns true when a message may be sent and its quota has been taken. Every failure,
    /// including an unknown building or a buildingId that is not a valid Guid, ends as false.
    /// </summary>
    public async Task<bool> validateSendingSms(int userId, string buildingId, string message)
    {
        try
        {

            // The building id is compared as a string against each Id's ToString form.
            if (await _buildingRepository.TableNoTracking.FirstOrDefaultAsync(b => b.Id.ToString() == buildingId) == null)
                throw new BadRequestException(Translate.invalid_building_id);
            // Uses the tracking Table because the purchase found here may be decremented and
            // updated below.
            var lastSmsPurchase = await _smsPurchaseRepository.Table
                                                    .Where(s => s.BuildingId.ToString() == buildingId)
                                                    .OrderByDescending(b => b.CreatedAtUtc)
                                                    .FirstOrDefaultAsync();

            // A building with no purchase at all gets a gift purchase, and the current message is
            // allowed without touching that purchase's RemainsCount.
            if (lastSmsPurchase == null)
            {
                // The gift product is found by its Desc value; if none exists, the BadRequest is
                // caught below and the result is false.
                var product = await _productRepository.TableNoTracking.Where(p => p.Desc == "Gift").FirstOrDefaultAsync();
                if (product is null) throw new BadRequestException(Translate.invalid_product_id);
                // CreatedAtUtc is set in Tehran time, which matches the expiry check that follows.
                var smsPurchase = new SmsPurchase()
                {
                    UserId = userId,
                    BuildingId = Guid.Parse(buildingId),
                    ProductId = product.Id,
                    CreatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone),
                    Deadline = product.Deadline
                };
                await _smsPurchaseRepository.AddAsync(smsPurchase);
                return true;
            }

            var currentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // Deadline counts months: a purchase created on 10 January with Deadline 3 expires at
            // that same moment on 10 April, and the purchase counts as expired from then on.
            var isExpired = lastSmsPurchase.CreatedAtUtc.AddMonths(lastSmsPurchase.Deadline) <= currentTime;

            // Both conditions must hold: with RemainsCount 5 and no expiry, 4 is saved and the
            // send is allowed.
            if (lastSmsPurchase.RemainsCount != 0 && isExpired == false)
            {
                lastSmsPurchase.RemainsCount -= 1;
                await _smsPurchaseRepository.UpdateAsync(lastSmsPurchase);
                return true;
            }
            else
            {
                // When the quota is used up or expired, the user is notified with the given
                // message and the method returns false.
                await _notificationService.CreateNotificationAsync(userId, "توجه", message, Guid.Parse(buildingId));
                return false;
            }
        }
        catch (Exception)
        {
            // All exceptions collapse into false, so a caller cannot tell an invalid building from
            // an exhausted quota.
            return false;
        }
    }
}
