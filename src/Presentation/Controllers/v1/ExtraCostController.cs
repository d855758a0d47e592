/*
 * Exposes version 1 HTTP endpoints through which a building manager creates, deletes, lists and
 * reads extra costs, and attaches an image to one. Every action first loads the signed-in user
 * from the identity claim. It then limits its extra-cost or building query to buildings whose
 * managers include that user. Creating an extra cost stores it, splits its amount evenly into one
 * unpaid payment per selected unit, and sends each payer an SMS and an in-app notification
 * carrying a short link to that payment. The upload action shrinks the image with the private
 * resize helper before saving it and recording its relative path on the extra cost.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using Symero.Apart.Presentation.Models.ExtraCost;
using Symero.Apart.Presentation.Models.Kyc;
using Symero.Apart.Services.ShortLink;
using Symero.Apart.Services.Services.ShortMessageService;
using Symero.Apart.Utilities.Utilities;
using WebFramework.Api;
using Symero.Apart.WebInfra.CustomConverterFactory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class ExtraCostController(IRepository<Entities.User> userRepository,
        IRepository<Symero.Apart.Domain.ExtraCost.ExtraCost> extraCostRepository,
        IRepository<UserPayment> userPaymentRepository,
        IRepository<Symero.Apart.Domain.Building.Building> buildingRepository,
        IRepository<Unit> unitRepository,
        ISmsSender smsSender,
        IShortLinkService shortLinkService,
        INotificationService notificationService):BaseController
    {
        /// <summary>
        /// Resolved for every controller instance; FindSystemTimeZoneById throws when the host has
        /// no zone with this ID, which would fail every request routed here.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        private readonly IRepository<Entities.User> _userRepository = userRepository;
        private readonly IRepository<Domain.ExtraCost.ExtraCost> _extraCostRepository = extraCostRepository;
        private readonly IRepository<UserPayment> _userPaymentRepository = userPaymentRepository;
        private readonly IRepository<Domain.Building.Building> _buildingRepository = buildingRepository;
        private readonly IRepository<Unit> _unitRepository = unitRepository;
        private readonly ISmsSender _smsSender = smsSender;
        private readonly IShortLinkService _shortLinkService = shortLinkService;
        private readonly INotificationService _notificationService = notificationService;

        [HttpPost]
        public async Task<IActionResult> CreateAsync(ExtraCostCreateApiRequestModel model, CancellationToken cancellationToken)
        {
            // Rejects an empty unit selection before any database access, since the amount is
            // later divided by the number of units.
            if(model.Units.Length == 0)
            {
                throw new BadRequestException(Translate.not_selected_unit);
            }
            // The user ID is compared as text against each Id, so it must match the string form of
            // the key; FirstAsync throws when no user matches.
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                    .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            // Loads the building only when the caller is one of its managers. Each unit's
            // residents and owners are included with their users because the loop below picks each
            // payer from them without further queries.
            var building = await _buildingRepository.Table
                .Include(p => p.Managers)
                .Include(p => p.Units).ThenInclude(p => p.Residents).ThenInclude(p => p.User)
                .Include(p => p.Units).ThenInclude(p => p.Owners).ThenInclude(p => p.User)
                .Where(p => p.Id == model.BuildingId && p.Managers.Any(m => m.UserId.ToString() == userId))
                .FirstOrDefaultAsync(cancellationToken);

            // A missing building and a building the caller does not manage produce the same error.
            if(building == null)
            {
                throw new BadRequestException(Translate.invalid_building);
            }
            // Keeps only requested units that belong to this building.
            List<Unit> units = new List<Unit>();
            foreach (var item in building.Units)
            {
                if (model.Units.Contains(item.Id))
                {
                    units.Add(item);
                }
            }

            // Any foreign, unknown or duplicated ID makes the counts differ. Example: Units [a, b,
            // x] with x in another building gives 2 matches against a length of 3, so the request
            // is rejected.
            if (model.Units.Length != units.Count)
            {
                throw new BadRequestException(Translate.invalid_id);
            }

            string gregorianDateString = null;
            // The deadline is rendered as text and checked for a Persian-calendar form. On the
            // matching marker it is converted to a Gregorian date string; otherwise the text is
            // kept. Either way DateTime.Parse below reads it with the current culture.
            var isPersian = GregorianDateConvert.IsPersianDate(model.DeadlineAtUtc.ToString());
            if (isPersian == "perisan")
            {
                gregorianDateString = GregorianDateConvert.ToGregorianDateString(model.DeadlineAtUtc.ToString());
            }
            else
            {
                gregorianDateString = model.DeadlineAtUtc.ToString();
            }
            // The extra cost keeps the requested unit IDs rather than Unit entities; the read
            // endpoints use them to look the units up again.
            var extraCost = new Domain.ExtraCost.ExtraCost
            {
                Amount = model.Amount,
                Building = building,
                PayBy = model.PayBy,
                Title = model.Title,
                Description = model.Description,
                User = user,
                DeadlineAtUtc = DateTime.Parse(gregorianDateString),
                Units = model.Units,
            };

            await _extraCostRepository.AddAsync(extraCost, cancellationToken);

            foreach (var item in units)
            {
                // Each unit gets an equal share, for example an amount of 900 over 3 units gives
                // 300 per payment.
                var userAmount = model.Amount / units.Count;

                // PayBy decides who owes the share: the user of the unit's first owner or of its
                // first resident. First throws on an empty list, which stops the loop after
                // earlier units' payments and messages were already created.
                var payment = await _userPaymentRepository.AddAsync(new UserPayment
                {
                    Amount = userAmount,
                    building = building,
                    BuildingChargeInfo = null,
                    IsPaid = false,
                    PayBy = model.PayBy,
                    Unit = item,
                    UserPaymentSource = UserPaymentSource.ExtraCost,
                    User = model.PayBy == PayBy.Owner ? item.Owners.First().User : item.Residents.First().User,
                    ExtraCost = extraCost
                }, cancellationToken);

                // The same first owner or resident is chosen as recipient, so the notified person
                // is the payment's user.
                var userForMessage = model.PayBy == PayBy.Owner ? item.Owners.First().User : item.Residents.First().User;
                
                // The template is filled with the share, title, building name and a short link
                // built from the DisplayId of the payment returned by AddAsync.
                var messageBody = string.Format(Translate.extracost_send_message,
                    userAmount,
                    extraCost.Title,
                    building.Name,
                    _shortLinkService.getShortLinkFromUserPayment(payment.DisplayId));

                // Messages are sent per unit, so a person who is payer for several selected units
                // receives one SMS and one notification for each.
                await _smsSender.SendAsync(
                   userForMessage.Id, "createExtraCost", userForMessage.UserName,
                    messageBody, building.Id.ToString());

                await _notificationService.CreateNotificationAsync(userForMessage.Id, Translate.extracost_send_message_title,
                    messageBody, building.Id, item.Id);

            }

            return Ok(new ExtraCostCreateApiResponseModel()
            {
                NewInsertedId = extraCost.Id
            });
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.Table
                    .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            // Matches only an extra cost in a building the caller manages; missing and unmanaged
            // IDs give the same error.
            var extraCost = await _extraCostRepository.Table
                .Where(p => p.Id == id && p.Building.Managers.Any(m => m.UserId == user.Id))
                .FirstOrDefaultAsync(cancellationToken);
            if(extraCost == null)
            {
                throw new BadRequestException(Translate.invalid_extracost);
            }

            // Deletion is refused while any linked payment is unpaid, so only an extra cost whose
            // payments are all settled, or that has none, can be removed.
            var unpaidPayments = await _userPaymentRepository.Table
                .Where(p => p.ExtraCostId == extraCost.Id && p.IsPaid == false)
                .ToListAsync();
            if (unpaidPayments.Count > 0)
            {
                throw new BadRequestException(Translate.alert_remove_building_user_payment);
            }

            // Both deletes use CancellationToken.None so the request token cannot stop them
            // midway; the extra cost row is removed first, then its payments are loaded and
            // removed in one range call.
            await _extraCostRepository.DeleteAsync(extraCost, CancellationToken.None);

            var userPayments = await _userPaymentRepository.Table
                .Where(p => p.ExtraCostId == extraCost.Id)
                .ToListAsync();
            await _userPaymentRepository.DeleteRangeAsync(userPayments, CancellationToken.None);

            return Ok();
        }

        [HttpPost("{id}/Upload")]
        public async Task<IActionResult> UploadExtraCostAttachment(IFormFile file,[FromRoute] Guid id, CancellationToken cancellationToken)
        {
            // Every exception inside, including the BadRequestException for an unknown or
            // unmanaged extra cost, becomes the same invalid-file response.
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();

                var user = await _userRepository.Table
                      .FirstAsync(p => p.Id.ToString() == userId);

                var extraCost = await _extraCostRepository.Table
                    .Where(p => p.Id == id && p.Building.Managers.Any(m => m.UserId == user.Id))
                    .FirstOrDefaultAsync(cancellationToken);

                if(extraCost == null)
                {
                    throw new BadRequestException(Translate.invalid_extracost);
                }

                // Files go under a per-user folder below the rooted \BmsStorage path; the folder
                // is created before the file is checked, so it can exist even when the request is
                // then rejected.
                var fileDirectory = Path.Combine(@"\BmsStorage", "Content", "ExtraCostAttachments", userId);
                if (!Directory.Exists(fileDirectory))
                {
                    Directory.CreateDirectory(fileDirectory);
                }

                if (file == null)
                {
                    return BadRequest(Translate.file_not_found);
                }

                // Lower-casing lets .JPG pass the allow-list; a name with no extension yields an
                // empty string and is rejected.
                var ext = Path.GetExtension(file.FileName)?.ToLower();

                List<string> allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };

                if (!allowedExtensions.Contains(ext))
                {
                    return BadRequest(Translate.invalid_file_type);
                }

                var result = new UploadResponseModel();

                // An empty file skips saving and falls through to the plain Ok at the end, which
                // has no body.
                if (file.Length > 0)
                {
                    // The stored name joins the UTC time to the second with a random number in the
                    // given range and keeps the uploaded extension, while the content is written
                    // as JPEG.
                    string fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{ext}";

                    var filePath = Path.Combine(fileDirectory, fileName);

                    using (var memoryStream = new MemoryStream())
                    {
                        await file.CopyToAsync(memoryStream);
                        // Rewinding lets Image.FromStream read from the first byte rather than the
                        // end left by the copy; content that is not an image makes it throw,
                        // ending in the invalid-file response.
                        memoryStream.Position = 0;

                        using (var img = Image.FromStream(memoryStream))
                        {
                            using (Image resizedImage = this.ResizeImage(img, 800, 600))
                            {
                                resizedImage.Save(filePath, ImageFormat.Jpeg);
                            }
                        }
                    }

                    // The returned and stored name is relative to the attachment root, user folder
                    // plus file name, and replaces any earlier attachment path on the extra cost.
                    result.fileName = $"{userId}/{fileName}";
                    extraCost.Attachment = result.fileName;
                    await _extraCostRepository.UpdateAsync(extraCost, cancellationToken);
                    return Ok(result);
                }
                else
                {
                    extraCost = null;
                    result = null;
                }
            }
            catch (Exception)
            {
                return BadRequest(Translate.invalid_file);
            }

            return Ok();
        }

        [HttpGet("GetExtraCostRegisteredByUser")]
        public async Task<IActionResult> GetExtraCostRegisteredByUserAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.Table
                    .FirstAsync(p => p.Id.ToString() == userId);

            // Lists extra costs the caller created in buildings they manage. For each, units whose
            // IDs are in the stored array come from a nested query in the projection, and the
            // anonymous pairs are returned as they are.
            var list = await _extraCostRepository.Table
                .Where(p => p.User == user && p.Building.Managers.Any(m => m.UserId == user.Id))
                .Select(extraCost => new
                {
                    extraCost,
                    Units = _unitRepository.Table.Where(unit => extraCost.Units.Contains(unit.Id)).ToList()
                })
                .ToListAsync(cancellationToken);

            return Ok(list);
        }
        [HttpGet("{id}")]
        public async Task<IActionResult> GetExtraCostByIdAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table
                    .FirstAsync(p => p.Id.ToString() == userId);

            // Same filter narrowed to one ID; when nothing matches, FirstOrDefaultAsync yields
            // null and Ok returns a success response with no body instead of an error.
            var extraCost = await _extraCostRepository.Table
                .Where(p => p.User == user && p.Id == id && p.Building.Managers.Any(m => m.UserId == user.Id))
                .Select(extraCost => new
                {
                    extraCost,
                    Units = _unitRepository.Table.Where(unit => extraCost.Units.Contains(unit.Id)).ToList()
                })
                .FirstOrDefaultAsync(cancellationToken);

            return Ok(extraCost);
        }

        /// <summary>
        /// Fits an image inside maxWidth by maxHeight keeping its aspect ratio, scaling by the
        /// larger of the two ratios. Example: 1600 by 900 into 800 by 600 gives ratios 2 and 1.5,
        /// so ratio 2 and an 800 by 450 result.
        /// </summary>
        private Image ResizeImage(Image img, int maxWidth, int maxHeight)
        {
            // Only an image strictly smaller on both sides comes back unchanged, as the same
            // instance; one exactly 800 wide and 500 high is still redrawn at ratio 1.
            if (img.Height < maxHeight && img.Width < maxWidth)
            {
                return img;
            }

            double xRatio = (double)img.Width / maxWidth;
            double yRatio = (double)img.Height / maxHeight;
            double ratio = Math.Max(xRatio, yRatio);
            int newWidth = (int)Math.Floor(img.Width / ratio);
            int newHeight = (int)Math.Floor(img.Height / ratio);
            // The copy is a premultiplied 32-bit ARGB bitmap drawn with high-quality bicubic
            // settings, mapping the whole source rectangle onto the whole target in pixels.
            Bitmap newImage = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppPArgb);
            using (Graphics gr = Graphics.FromImage(newImage))
            {
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.HighQuality;
                gr.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, img.Width, img.Height),
                    GraphicsUnit.Pixel);
            }

            return newImage;
        }
    }
}
