/*
 * Serves the signed-in user's payout cards and withdrawal requests over HTTP. Every action first
 * resolves the caller from the identity's user id and loads that User row, then limits card
 * queries to rows whose UserId matches it. Cards are created, edited, given a picture and deleted
 * here. A card counts as verified only when its CurrentStep is 1, and changing its IBAN or card
 * number sets the step back to 0. CreateAmountAsync requires a verified card and lets a user have
 * only one open withdrawal at a time, copying the card's IBAN and number into the request.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Coravel.Queuing.Interfaces;
using Data;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebFramework.Api;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Models;
using Symero.Apart.Presentation.Models.ExtraCost;
using Symero.Apart.Presentation.Models.Unit;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Symero.Apart.WebInfra.CustomConverterFactory;
using Symero.Apart.WebInfra.ValidateNationalCode;
using Symero.Apart.Domain.Withdraw;
using Symero.Apart.Presentation.Models.Withdraw;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class WithdrawController : BaseController
    {
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<WithdrawRequestInformation> _withdrawRequestInformationRepository;
        private readonly IRepository<WithdrawRequest> _withdrawRequestRepository;
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly UserManager<Entities.User> _userManager;

        public WithdrawController(IRepository<User> userRepository, IRepository<WithdrawRequestInformation> withdrawRequestInformationRepository, IRepository<WithdrawRequest> withdrawRequestRepository)
        {
            _userRepository = userRepository;
            _withdrawRequestInformationRepository = withdrawRequestInformationRepository;
            _withdrawRequestRepository = withdrawRequestRepository;
        }

        [HttpGet("Information")]
        public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
        {
            // GetUserId yields the id as a string, so every lookup compares it with Id.ToString().
            // FirstAsync throws if no user row matches.
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            // Returns the caller's non-deleted cards, with the User navigation loaded, as the raw
            // entities rather than a response model.
            var model = await _withdrawRequestInformationRepository.TableNoTracking.Include(p => p.User)
                         .Where(p => p.UserId == user.Id)
                         .Where(p => p.IsDeleted == false)
                         .ToListAsync(cancellationToken);
           
            return Ok(model);
        }

        [HttpPost("Information")]
        public virtual async Task<ActionResult> CreateAsync(WithdrawRequestInformationApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            var selectedInfo = await _withdrawRequestInformationRepository.TableNoTracking
                            .Where(p => p.UserId == user.Id)
                            .Where(p => p.IsDeleted == false)
                            .ToListAsync(cancellationToken);
            // A user may hold at most two non-deleted cards: with two already saved, a third is
            // refused. Deleted rows do not count toward the limit.
            if (selectedInfo.Count >= 2)
            {
                throw new BadRequestException("تعداد کارت های ثبت شده بیشتر از دو کارت می باشد");
            }
            // All three checks run before any is reported, and errors are raised in a fixed order:
            // national code, then card number, then IBAN. The IBAN is validated with the IR prefix
            // added but stored without it, so clients send only the part after IR.
            var isValidCode = ValidateNationalCode.NationalCode(model.NationalCode);
            var isValidBankCard = ValidateBankOperation.ValidateBankCard(model.CardNumber);
            var isValidIban = ValidateBankOperation.ValidateIBAN("IR" + model.IBan);
            if (!isValidCode)
            {
                throw new BadRequestException("کد ملی معتبر نمی باشد");
            }
            if (!isValidBankCard)
            {
                throw new BadRequestException("کارت بانکی معتبر نمی باشد");
            }
            if (!isValidIban)
            {
                throw new BadRequestException("شماره شبا معتبر نمی باشد");
            }
           
            // CurrentStep and Reason are not set here and keep their entity defaults.
            var withdrawRequestInformation = new WithdrawRequestInformation
            {
                Title = model.Title,
                UserId = user.Id,
                IBan = model.IBan,
                CardNumber = model.CardNumber,
                PhoneNumnber = model.PhoneNumnber,
                NationalCode = model.NationalCode,
            };
            await _withdrawRequestInformationRepository.AddAsync(withdrawRequestInformation, cancellationToken);
            
            // The user's profile fields are overwritten with the submitted owner data, so the
            // latest card saved or edited decides the values kept on User.
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            user.CardNumber = model.CardNumber;
            user.IBan = model.IBan;
            user.NationalCode = model.NationalCode;
            await _userRepository.UpdateAsync(user, cancellationToken);

            // The extra-cost response model is reused only to carry the new card's id, read after
            // the add, back to the client.
            return Ok(new ExtraCostCreateApiResponseModel { NewInsertedId = withdrawRequestInformation.Id });
        }

        [HttpPut("Information/{id}")]
        public virtual async Task<ActionResult> UpdateAsync([FromRoute] Guid id, WithdrawRequestInformationApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            // Matching on both id and user means another user's card id gets the same error as an
            // unknown one. IsDeleted is not filtered here.
            var withdrawInformation = await _withdrawRequestInformationRepository.TableNoTracking.Where(p => p.Id == id && p.UserId == user.Id).FirstOrDefaultAsync(cancellationToken);
            if (withdrawInformation == null)
            {
                throw new BadRequestException("کارت بانکی ثبت شده معتبر نیست");
            }
            var isValidCode = ValidateNationalCode.NationalCode(model.NationalCode);
            var isValidBankCard = ValidateBankOperation.ValidateBankCard(model.CardNumber);
            var isValidIban = ValidateBankOperation.ValidateIBAN("IR" + model.IBan);
            if (!isValidCode)
            {
                throw new BadRequestException("کد ملی معتبر نمی باشد");
            }
            if (!isValidBankCard)
            {
                throw new BadRequestException("کارت بانکی معتبر نمی باشد");
            }
            if (!isValidIban)
            {
                throw new BadRequestException("شماره شبا معتبر نمی باشد");
            }
            // This comparison must run before the fields are overwritten below. Editing the IBAN
            // or card number puts the card back to step 0 and drops its verified status (step 1).
            // Edits to title, national code, phone or reason keep the current step.
            if (withdrawInformation.IBan != model.IBan || withdrawInformation.CardNumber != model.CardNumber)
            {
                withdrawInformation.CurrentStep = 0;
            }
            withdrawInformation.Title = model.Title;
            withdrawInformation.IBan = model.IBan;
            withdrawInformation.CardNumber = model.CardNumber;
            withdrawInformation.NationalCode = model.NationalCode;
            withdrawInformation.PhoneNumnber = model.PhoneNumnber;
            withdrawInformation.Reason = model.Reason;

            // The row was loaded without tracking, so it is handed to UpdateAsync to be saved.
            await _withdrawRequestInformationRepository.UpdateAsync(withdrawInformation, cancellationToken);

            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            user.CardNumber = model.CardNumber;
            user.IBan = model.IBan;
            user.NationalCode = model.NationalCode;
            await _userRepository.UpdateAsync(user, cancellationToken);
            return Ok();
        }

        [HttpGet("Information/verified")]
        public virtual async Task<ActionResult> verifiedAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            // Every card of the user is scanned, deleted or not. The result is true as soon as one
            // card has CurrentStep 1: steps [0, 1] give true, while [0, 0] or no cards give false.
            var model = await _withdrawRequestInformationRepository.TableNoTracking.Where(p => p.UserId == user.Id).ToListAsync(cancellationToken);
            var hasVerifiedInformation = false;
            foreach (var item in model)
            {
                if (item.CurrentStep == 1)
                {
                    hasVerifiedInformation = true;
                    break;
                }


            }
            return Ok(hasVerifiedInformation);
        }
        [HttpPost("Information/{id}/upload")]
        public async Task<IActionResult> Upload(IFormFile file, [FromRoute] Guid id, CancellationToken cancellationToken)
        {
            // Every exception inside this block, including the BadRequestException for an unknown
            // card, becomes a BadRequest carrying invalid_file.
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
                // Loaded through the tracked Table because picture1 is changed and saved below.
                var withdrawInformation = await _withdrawRequestInformationRepository.Table.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, cancellationToken);
                if (withdrawInformation == null)
                {
                    throw new BadRequestException("کارت بانکی ثبت شده معتبر نیست");
                }

                // Uploads are kept in one folder per user id. The folder is created before the
                // file itself is checked.
                var currentDirectory = Path.Combine("\\BmsStorage", "Content", "InformationAttachments", userId);
                if (!Directory.Exists(currentDirectory))
                {
                    Directory.CreateDirectory(currentDirectory);
                }


                if (file == null)
                    return BadRequest(Translate.file_not_found);

                // Only .jpeg, .jpg and .png pass, compared in lower case. A name with no extension
                // gives an empty string and is refused.
                var extension = Path.GetExtension(file.FileName)?.ToLower();
                var validFileTypes = new List<string> { ".jpeg", ".jpg", ".png" };
                if (!validFileTypes.Contains(extension))
                    return BadRequest(Translate.invalid_file_type);

                var response = new Models.Kyc.UploadResponseModel();

                // An empty file skips saving and falls through to the plain Ok() at the end, so no
                // file name is returned and picture1 is unchanged.
                if (file.Length > 0)
                {
                    // The name is the UTC time to the second plus a random number drawn between
                    // the two seven-digit bounds. It keeps the uploaded extension even though the
                    // bytes are written as JPEG below.
                    var filename = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}{extension}";
                    var path = Path.Combine(currentDirectory, filename);
                    using (var stream = new MemoryStream())
                    {
                        await file.CopyToAsync(stream);
                        stream.Position = 0;

                        // The upload is decoded as an image. Bytes that cannot be read as an image
                        // throw and end in the invalid_file response.
                        using (var uploadedImage = Image.FromStream(stream))
                        {
                            using (Image image = ResizeImage(uploadedImage, 800, 600))
                            {
                                image.Save(path, ImageFormat.Jpeg);
                            }
                        }
                    }
                    response.fileName = userId + @"/" + filename;
                    // Only the relative path, user id / file name, is stored. Each upload replaces
                    // the previous picture1 value, and this code does not remove the earlier file.
                    withdrawInformation.picture1 = userId + @"/" + filename;
                    await _withdrawRequestInformationRepository.UpdateAsync(withdrawInformation, cancellationToken);
                    return Ok(response);
                }
            }
            catch (Exception)
            {
                return BadRequest(Translate.invalid_file);
            }

            return Ok();
        }
        [HttpDelete("Information/{id}")]
        public async Task<IActionResult> DeleteAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
            // Matching on id and user means a card of another user gets the same error as a
            // missing one. The row is then removed through DeleteAsync rather than by setting the
            // IsDeleted flag that the reads filter on.
            var info = await _withdrawRequestInformationRepository.Table.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, cancellationToken);

            if (info == null)
            {
                throw new BadRequestException("اطلاعات کارت معتبر نیست، اطلاعات درست بفرستید");
            }
          
            await _withdrawRequestInformationRepository.DeleteAsync(info);

            return Ok();
        }

        /// <summary>
        /// Scales the image to fit inside maxWidth by maxHeight while keeping its aspect ratio, and
        /// never enlarges it.
        /// </summary>
        private Image ResizeImage(Image img, int maxWidth, int maxHeight)
        {
            // An image smaller in both dimensions is returned as the same instance. One that
            // reaches a limit exactly, such as 800 by 500, is still redrawn, at ratio 1.
            if(img.Height < maxHeight && img.Width < maxWidth) return img;

            double xRatio = (double)img.Width / maxWidth;
            double yRatio = (double)img.Height / maxHeight;
            // The larger ratio decides the scale so both sides fit. For 1600 by 900: xRatio 2,
            // yRatio 1.5, ratio 2, result 800 by 450. For 1000 by 1200: ratios 1.25 and 2, result
            // 500 by 600.
            double ratio = Math.Max(xRatio, yRatio);
            int newWidth = (int)Math.Floor(img.Width / ratio);
            int newHeight = (int)Math.Floor(img.Height / ratio);
            // The new bitmap is 24-bit RGB, so any transparency in a PNG upload is dropped.
            Bitmap newImage = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(newImage))
            {
                // This is said to give best quality when resizing images
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
               
                // The whole source rectangle is drawn into the whole target rectangle, which
                // scales the image in one pass.
                graphics.DrawImage(img,
                    new Rectangle(0, 0, newWidth, newHeight),
                    new Rectangle(0, 0, img.Width, img.Height),
                    GraphicsUnit.Pixel);
            }
            return newImage;
        }

        #region Amount Section

        [HttpPost("amounts")]
        public virtual async Task<ActionResult> CreateAmountAsync(WithdrawRequestAmountApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            
            // The card id arrives as a string and is matched against the Guid's text form. The
            // card must belong to the caller and be at step 1; otherwise the card-not-defined
            // message is returned.
            var selectedInfo = await _withdrawRequestInformationRepository.TableNoTracking
                            .Where(p => p.Id.ToString() == model.CardId)
                            .Where(p => p.UserId.ToString() == userId)
                            .Where(p=>p.CurrentStep == 1)
                            .ToListAsync(cancellationToken);

            if(selectedInfo.Count > 0)
            {
                // Any withdrawal of the user that is neither paid nor deleted blocks a new one,
                // whichever card it used. This keeps each user to a single open request.
                var openWithdrawRequests = await _withdrawRequestRepository.TableNoTracking
                                      .Where(p => p.UserId == user.Id).Where(p=>p.IsPaid == false).Where(p=>p.IsDeleted == false)
                                      .ToListAsync(cancellationToken);

                if(openWithdrawRequests.Count > 0) { return BadRequest("شما یک درخواست باز دارید"); }
                // The IBAN and card number are copied from the card at this moment, so later edits
                // to the card do not change this request. Price is stored as sent.
                await _withdrawRequestRepository.AddAsync(new WithdrawRequest
                {
                    Price = model.Price,
                    UserId = user.Id,
                    IBan = selectedInfo.First().IBan,
                    CardNumber = selectedInfo.First().CardNumber
                },cancellationToken);
            }
            else
            {
                return BadRequest("چنین کارتی تعریف نشده است");
            }

            return Ok();
        }

        #endregion
    }
}
