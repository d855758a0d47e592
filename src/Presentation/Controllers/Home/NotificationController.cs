/*
 * Serves the admin notification pages: paged lists of sent SMS, in-app notifications and
 * push-token holders, plus a broadcast form. The broadcast compares a posted key with EmergencyKey
 * from the SiteSettings section. On a match it takes one user per distinct push token, optionally
 * stores a resized image in shared storage, and for each user sends a push and records an in-app
 * notification. The list actions put paging values in ViewBag, with page counts from ceiling
 * division.
 */
using Common;
using Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Device;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Domain.PushNotification;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.Models.PushNotification;
using Symero.Apart.Presentation.Models.Sms;
using Symero.Apart.Presentation.Models.Upload;
using Symero.Apart.Services.PushNotification;
using Symero.Apart.Utilities.Utilities;
using static System.Net.WebRequestMethods;
using File = System.IO.File;

namespace Symero.Apart.Presentation.Controllers.Home
{
    public class NotificationController : Controller
    {
        /// <summary>
        /// Prefix for the public image URL built after an upload in the broadcast.
        /// </summary>
        private readonly string _baseApiUrl;
        /// <summary>
        /// The broadcast is sent only when the posted key equals this value exactly.
        /// </summary>
        private readonly string _emergencyKey;

        private readonly IRepository<User> _userRepository;
        private readonly IRepository<SendSms> _sendSmsRepository;
        private readonly IRepository<Notification> _notificationRepository;
        private readonly IRepository<Device> _deviceRepository;
        private readonly INotificationService _notificationService;
        private readonly IPushNotificationService _pushNotificationService;

        private readonly IRepository<PushNotificationToken> _pushNotificationTokenRepository;
        public NotificationController(IConfiguration configuration, IRepository<User> userRepository, IRepository<Device> deviceRepository, IRepository<SendSms> sendSmsRepository, INotificationService notificationService, IPushNotificationService pushNotificationService, IRepository<Notification> notificationRepository, IRepository<PushNotificationToken> pushNotificationTokenRepository)
        {

            // Settings are bound once per controller instance. Get returns null when the section
            // is absent, and the reads below would then throw.
            var siteSettingConfiguration = configuration.GetSection(nameof(SiteSettings));

            var siteSetting = siteSettingConfiguration.Get<SiteSettings>();

            _baseApiUrl = siteSetting.BaseApiUrl;
            _emergencyKey = siteSetting.EmergencyKey;
            _userRepository = userRepository;
            _deviceRepository = deviceRepository;
            _sendSmsRepository = sendSmsRepository;
            _notificationService = notificationService;
            _pushNotificationService = pushNotificationService;
            _notificationRepository = notificationRepository;
            _pushNotificationTokenRepository = pushNotificationTokenRepository;

        }
        [HttpGet("home/notification/sms")]
        public async Task<IActionResult> getListSms(int page = 1, int pageSize = 10)
        {
            // An inner join on receiver mobile and user name, so an SMS whose receiver matches no
            // user name is left out of both the list and the count.
            var query = _sendSmsRepository.Table
                      .Join(_userRepository.Table, sms => sms.Reciver, user => user.UserName, (sms, user) => new { sms, user })
                      .OrderByDescending(p => p.sms.CreatedAtUtc)
                      .Select(p => new SendSmsPanelAdminRequestModel
                      {
                          FullName = p.user.FirstName + " " + p.user.LastName,
                          Reciver = p.sms.Reciver,
                          Message = p.sms.Message,
                          BuildingId = p.sms.BuildingId,
                          CreatedAtUtc = p.sms.CreatedAtUtc,
                      });

            // Counted on the same query before paging, so the total covers all joined rows.
            var totalCount = await query.CountAsync();

            // Skips (page - 1) * pageSize rows, so page 3 at 10 per page skips 20 rows and takes
            // the next 10.
            var list = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();


            ViewBag.TotalCount = totalCount;
            ViewBag.CurrentPage = page;
            ViewBag.PageSize = pageSize;
            // Ceiling division: 25 rows at 10 per page give 2.5, rounded up to 3 pages, and 0 rows
            // give 0 pages.
            ViewBag.TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            ViewBag.detailListSms = list;

            return View("~/Views/Home/Notification/Sms.cshtml");
        }

        [HttpGet("home/notification")]
        public async Task<IActionResult> getListNotification(int page = 1, int pageSize = 10)
        {

            // Read only, so no tracking is used. User is included for the view.
            var query = _notificationRepository.TableNoTracking.Include(p => p.User)
               .OrderByDescending(o => o.CreatedAtUtc);
            var totalCount = await query.CountAsync();

            var list = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();


            ViewBag.TotalCount = totalCount;
            ViewBag.CurrentPage = page;
            ViewBag.PageSize = pageSize;
            ViewBag.TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            ViewBag.detailListNotification = list;

            return View("~/Views/Home/Notification/Notification.cshtml");

        }

        [HttpGet("home/notification/pushnotification")]
        public async Task<IActionResult> getListPushNotification(int page = 1, int pageSize = 10)
        {

            // Loads every non-deleted token that has a user, newest first. The de-duplication and
            // paging below then run in memory.
            var list = await _pushNotificationTokenRepository.TableNoTracking.Include(p => p.User).OrderByDescending(p => p.CreatedAtUtc)
                .Where(p => p.IsDeleted == false).Where(p => p.User != null).ToListAsync();

            // GroupBy keeps first-appearance order and each group's element order, so on this
            // newest-first list FirstOrDefault takes the newest row per token. A user with two
            // distinct tokens is listed twice.
            var result = list.GroupBy(p => p.Token)
                          .Select(g => g.FirstOrDefault())
                          .Where(p => p != null)
                          .Select(p => new PushNotificationListTokenAndDevice
                          {

                              FullName = p.User.FirstName + " " + p.User.LastName,
                              UserId = p.User.Id,
                              Mobile = p.User.UserName.Replace("0098", "0"),
                              CreatedAtUtc = p.CreatedAtUtc

                          });

            // result is deferred, so this Count and the page step each repeat the grouping over
            // the loaded list.
            var totalCount = result.Count();

            var pageItems = result.Skip((page - 1) * pageSize)
                .Take(pageSize).ToList();

            ViewBag.TotalCount = totalCount;
            ViewBag.CurrentPage = page;
            ViewBag.PageSize = pageSize;
            ViewBag.TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
            ViewBag.detailListNotificationToken = pageItems;

            return View("~/Views/Home/Notification/PushNotificationToken.cshtml");

        }

        [HttpGet("home/notification/broadcast")]
        public async Task<IActionResult> PushNotificationBroadcast()
        {
            return View("~/Views/Home/Notification/PushNotificationBroadcast.cshtml");
        }
        [HttpPost("home/notification/broadcast")]
        public async Task<IActionResult> SendPushNotificationBroadcast(string title_notification, string text_notification, string key_emergency, IFormFile? notification_file, CancellationToken cancellationToken)
        {
            // Refuses only when both title and text are null. One of them alone passes this check.
            if (title_notification == null && text_notification == null)
            {
                return Json(new { result = false, message = "عنوان و متن نوتیفیکیشن رو بنویسید" });
            }
            // On a mismatch, control falls to the refusal reply at the end and nothing is sent.
            if (key_emergency == _emergencyKey)
            {

                // AsEnumerable moves grouping into memory after the database filter and order, so
                // each token yields its newest row's UserId. A user holding three tokens appears
                // three times and gets the push and the in-app record three times.
                var notifications = _pushNotificationTokenRepository.TableNoTracking
                      .OrderByDescending(p => p.CreatedAtUtc)
                      .Where(p => p.IsDeleted == false)
                      .AsEnumerable()
                      .GroupBy(p => p.Token)
                      .Select(g => g.FirstOrDefault())
                      .Select(p => new
                      {
                          p.UserId
                      })
                      .Where(p => p != null);


                // Materialized once, so both branches loop over the same snapshot.
                var list_notification_push = notifications.ToList();
                if (notification_file != null)
                {

                    // The image is stored before any send, so a rejected file ends the broadcast
                    // before anyone is notified.
                    var resultUploadFile = await UploadImageAsync(notification_file);
                    if (!resultUploadFile.Success)
                    {
                        return Json(new { result = false, message = resultUploadFile.ErrorMessage });
                    }
                    // The URL joins the configured base, a fixed content path and the generated
                    // file name.
                    var imageUrl = _baseApiUrl + "/storage/content/Setting/Notification/" + resultUploadFile.FileName;


                    // Sends run one user at a time. An exception in any call ends the loop, so
                    // earlier users are notified and later ones are not.
                    foreach (var item in list_notification_push)
                    {
                        await _pushNotificationService.SendNotificationWithImageToUserAsync(item.UserId, title_notification, text_notification, imageUrl);
                        await _notificationService.CreateNotificationAsync(item.UserId, title_notification, text_notification);
                    }


                    return Json(new { result = true, message = "نوتیفیکیشن با موفقیت ارسال شد" });

                }
                else
                {

                    // Same loop without an image: one push and one in-app record per collected
                    // entry.
                    foreach (var item in list_notification_push)
                    {
                        await _pushNotificationService.SendNotificationToUserAsync(item.UserId, title_notification, text_notification);
                        await _notificationService.CreateNotificationAsync(item.UserId, title_notification, text_notification);
                    }

                    return Json(new { result = true, message = "نوتیفیکیشن با موفقیت ارسال شد" });
                }
            }
            return Json(new { result = false, message = "نوتیفیکیشن ارسال نشد ، کلمه امنیتی را درست وارد کنید" });
        }


        /// <summary>
        /// NonAction keeps this public method from being routed as an action.
        /// </summary>
        [NonAction]
        public async Task<UploadResponse> UploadImageAsync(IFormFile file_image)
        {


            // The path starts with a backslash, so on Windows it is rooted at the current drive.
            // The folder is created on first use.
            var sharedStoragePath = Path.Combine("\\BmsStorage", "Content", "Setting", "Notification");

            if (!Directory.Exists(sharedStoragePath))
            {
                Directory.CreateDirectory(sharedStoragePath);
            }
            // The extension is lower-cased, so ".PNG" passes. A name with no extension gives an
            // empty string and is refused.
            var fileExtensionImages = Path.GetExtension(file_image.FileName)?.ToLower();
            List<string> validExtensionImages = [".jpeg", ".jpg", ".png"];
            if (!validExtensionImages.Contains(fileExtensionImages))
            {
                return new UploadResponse { Success = false, ErrorMessage = "(png,jpg,jpeg)نوع تصویر ارسالی مجاز نمی باشد" };
            }

            // An empty file is refused only after its extension has passed.
            if (file_image.Length > 0)
            {
                // The name is a UTC stamp in yyyyMMdd-HHmmss form, then a dash and a random
                // number, then the original extension.
                var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{fileExtensionImages}";
                var filePath = Path.Combine(sharedStoragePath, fileName);

                using (var stream = new MemoryStream())
                {
                    await file_image.CopyToAsync(stream);
                    // Rewinds after copying so Image.FromStream reads from the start.
                    stream.Position = 0;

                    using (var img = System.Drawing.Image.FromStream(stream))
                    {
                        // Fitted within 800 by 600 and always saved as JPEG, whatever extension
                        // the name carries.
                        using (var resizedImg = ResizeImage(img, 800, 600))
                        {

                            resizedImg.Save(filePath, ImageFormat.Jpeg);

                        }
                    }
                }

                return new UploadResponse { Success = true, FileName = fileName };
            }
            else
            {
                return new UploadResponse { Success = false, ErrorMessage = "فایل نامعتبر است" };
            }
        }


        /// <summary>
        /// Scales down while keeping the aspect ratio. For 1600x900, the ratios are 2 and 1.5, the
        /// larger (2) is used, and the result is 800x450. An image smaller in both dimensions is
        /// returned as the same object, unscaled.
        /// </summary>
        private System.Drawing.Image ResizeImage(System.Drawing.Image img, int maxWidth, int maxHeight)
        {
            if (img.Height < maxHeight && img.Width < maxWidth)
            {
                return img;
            }

            var ratioX = (double)img.Width / maxWidth;
            var ratioY = (double)img.Height / maxHeight;
            var ratio = Math.Max(ratioX, ratioY);

            var newWidth = (int)Math.Floor(img.Width / ratio);
            var newHeight = (int)Math.Floor(img.Height / ratio);

            // 24-bit RGB has no alpha channel, which suits the JPEG output.
            var newImage = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);

            using (var graphics = System.Drawing.Graphics.FromImage(newImage))
            {
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                // Draws the whole source into the new size with high-quality bicubic sampling.
                graphics.DrawImage(img, new System.Drawing.Rectangle(0, 0, newWidth, newHeight), new System.Drawing.Rectangle(0, 0, img.Width, img.Height), System.Drawing.GraphicsUnit.Pixel);
            }

            return newImage;
        }
    }

}
