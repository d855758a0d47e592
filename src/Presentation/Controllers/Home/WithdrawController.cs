/*
 * Serves admin pages for listing, viewing and updating withdrawal requests and the
 * card-information records linked to them. GET actions query each repository's Table with the
 * related User loaded and pass the results to Razor views through ViewBag. POST actions load a
 * record, copy a few posted fields onto it, stamp UpdatedAtUtc with Tehran wall-clock time, save
 * it with UpdateAsync and reply with JSON. Approving card information (step 1) also sends the
 * owner a push notification and stores an in-app notification with the same title and text.
 */
using Microsoft.AspNetCore.Mvc;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Withdraw;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Services.PushNotification;
using Symero.Apart.WebInfra.Filters;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Presentation.Controllers.Home;

/// <summary>
/// Every action runs after SessionCheckFilter; ServiceFilter resolves it from dependency injection,
/// so the filter must be registered as a service.
/// </summary>
[ServiceFilter(typeof(SessionCheckFilter))]
public class WithdrawController : Controller
{
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly INotificationService _notificationService;
    private readonly IPushNotificationService _pushNotificationService;
    
    private readonly IRepository<WithdrawRequest> _withdrawRequestRepository;
    private readonly IRepository<WithdrawRequestInformation> _withdrawRequestInformationRepository;
    
    public WithdrawController(INotificationService notificationService, 
        IPushNotificationService pushNotificationService, 
        IRepository<WithdrawRequest> withdrawRequestRepository, 
        IRepository<WithdrawRequestInformation> withdrawRequestInformationRepository)
    {
        _notificationService = notificationService;
        _pushNotificationService = pushNotificationService;
        _withdrawRequestRepository = withdrawRequestRepository;
        _withdrawRequestInformationRepository = withdrawRequestInformationRepository;
        // FindSystemTimeZoneById throws TimeZoneNotFoundException if the host has no "Asia/Tehran"
        // zone, which makes creating the controller fail on such machines.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    [HttpGet("home/withdraw")]
    public async Task<IActionResult> ListWithdraw()
    {
        // Soft-deleted requests are left out and the newest come first; Include loads User so the
        // view can show who made each request.
        var detailWithdraw = await _withdrawRequestRepository.Table
            .Include(e => e.User)
            .Where(e => e.IsDeleted == false)
            .OrderByDescending(i => i.CreatedAtUtc)
            .ToListAsync();

        ViewBag.detailWithdraw = detailWithdraw;
        
        return View("~/Views/Home/Withdraw/List.cshtml");
    }
    
    [HttpGet("home/withdraw/{id}/show")]
    public async Task<IActionResult> detailWithdraw([FromRoute]Guid id, CancellationToken cancellationToken)
    {
        // No IsDeleted filter applies here, so deleted requests can still be opened; FirstAsync
        // throws InvalidOperationException when no request has this id.
        var withdraw = await _withdrawRequestRepository.Table
            .Include(e => e.User)
            .Where(e => e.Id == id)
            .FirstAsync();
        
        ViewBag.withdraw = withdraw;
        
        return View("~/Views/Home/Withdraw/Show.cshtml", withdraw);
    }

    [HttpPost("home/withdraw")]
    public async Task<IActionResult> saveWithdraw(WithdrawRequest model, CancellationToken cancellationToken)
    {
        // Only IsPaid is copied from the posted model, so any other posted fields are ignored; an
        // unknown model.Id makes FirstAsync throw.
        var data = await _withdrawRequestRepository.Table.Where(e => e.Id == model.Id).FirstAsync();
        data.IsPaid = model.IsPaid;
        // The stored value is Tehran local time, not UTC; for example, 10:00 UTC becomes 13:30 at
        // an offset of +3:30.
        data.UpdatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
        await _withdrawRequestRepository.UpdateAsync(data, cancellationToken);
        return Json(new { success = true, message = "اطلاعات با موفقیت ذخیره شد!" });
    }
    
    #region WithdrawInformation

        [HttpGet("home/withdraw/information")]
    public async Task<IActionResult> listWithdrawInformation()
    {
        var detailInformation = await _withdrawRequestInformationRepository.Table
            .Include(e => e.User)
            .Where(e => e.IsDeleted == false)
            .OrderByDescending(i => i.CreatedAtUtc)
            .ToListAsync();

        ViewBag.detailInformation = detailInformation;
        
        return View("~/Views/Home/Withdraw/Information.cshtml");
    }
    
    [HttpGet("home/withdraw/information/{id}/edit")]
    public async Task<IActionResult> editWithdrawInformation([FromRoute]Guid id, CancellationToken cancellationToken)
    {
        // Loads a single record for the card verification view, including deleted ones, and throws
        // if the id is missing.
        var withdrawInformation = await _withdrawRequestInformationRepository.Table
            .Include(e => e.User)
            .Where(e => e.Id == id)
            .FirstAsync();
        
        ViewBag.withdrawInformation = withdrawInformation;
        
        return View("~/Views/Home/Withdraw/VerifiedCard.cshtml");
    }

    [HttpPost("home/withdraw/information/{id}")]
    public async Task<IActionResult> saveWithdrawInformation([FromRoute]Guid id, WithdrawRequestInformation model, CancellationToken cancellationToken)
    {
        
        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // The record is looked up by the Id posted in the form body.
        var withdrawInformation = await _withdrawRequestInformationRepository.Table
            .Where(e => e.Id == model.Id)
            .FirstAsync();
        
        withdrawInformation.CurrentStep = model.CurrentStep;
        withdrawInformation.Reason = model.Reason;
        withdrawInformation.UpdatedAtUtc = iranTime;
        
        // Any step other than 1 needs a Reason; for example, step 2 with a null Reason returns
        // success=false before UpdateAsync runs, so nothing is saved.
        if (model.CurrentStep != 1 && model.Reason == null)
        {
            return Json(
                new { success = false, message = "دلیل رد یا تایید نشدن را بنویسید" }
            );
        }
        
        // Step 1 means the card was approved, and only this step triggers notifications.
        if (model.CurrentStep == 1)
        {
            string text = ".کاربر گرامی کارت بانکی شما تایید شد \n نرم افزار مدیریت ساختمان سهیم";
            string title = "تایید کارت بانکی";

            // Both notifications are sent before the record is saved, so the user is notified even
            // if the later UpdateAsync fails.
            await _pushNotificationService.SendNotificationToUserAsync(
                withdrawInformation.UserId,
                title,
                text
            );

            await _notificationService.CreateNotificationAsync(
                withdrawInformation.UserId,
                title,
                text
            );
        }
        
        await _withdrawRequestInformationRepository.UpdateAsync(withdrawInformation, cancellationToken);
        return Json(new { success = true, message = "اطلاعات با موفقیت ذخیره شد!" });
    }
    
    #endregion
}
