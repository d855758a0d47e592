using Asp.Versioning;
using Common;
using Common.Exceptions;
using Coravel.Queuing.Interfaces;
using Data;
using Data.Repositories;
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
        private readonly IRepository<WithdrawRequestInformation> _WithdrawRequestInformationRepository;
        private readonly IRepository<WithdrawRequest> _WithdrawRequestRepository;
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly UserManager<Entities.User> _userManager;

        public WithdrawController(IRepository<User> userRepository, IRepository<WithdrawRequestInformation> WithdrawRequestInformationRepository, IRepository<WithdrawRequest> WithdrawRequestRepository)
        {
            _userRepository = userRepository;
            _WithdrawRequestInformationRepository = WithdrawRequestInformationRepository;
            _WithdrawRequestRepository = WithdrawRequestRepository;
        }

        [HttpGet("Information")]
        public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();

            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            var model = await _WithdrawRequestInformationRepository.TableNoTracking.Include(p => p.User)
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
            var selectedInfo = await _WithdrawRequestInformationRepository.TableNoTracking
                            .Where(p => p.UserId == user.Id)
                            .Where(p => p.IsDeleted == false)
                            .ToListAsync(cancellationToken);
            if (selectedInfo.Count >= 2)
            {
                throw new BadRequestException("تعداد کارت های ثبت شده بیشتر از دو کارت می باشد");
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
           
            var workRequestInformation = new WithdrawRequestInformation
            {
               Title = model.Title,
               UserId = user.Id,
               IBan = model.IBan,
               CardNumber = model.CardNumber,
               PhoneNumnber = model.PhoneNumnber,
               NationalCode = model.NationalCode,
           };
            await _WithdrawRequestInformationRepository.AddAsync(workRequestInformation, cancellationToken, true);
            
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            user.CardNumber = model.CardNumber;
            user.IBan = model.IBan;
            user.NationalCode = model.NationalCode;
            await _userRepository.UpdateAsync(user, cancellationToken, true);

            return Ok(new ExtraCostCreateApiResponseModel { NewInsertedId = workRequestInformation.Id });
            }

        [HttpPut("Information/{id}")]
        public virtual async Task<ActionResult> UpdateAsync([FromRoute] Guid id, WithdrawRequestInformationApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            var model2 = await _WithdrawRequestInformationRepository.TableNoTracking.Where(p => p.Id == id && p.UserId == user.Id).FirstOrDefaultAsync(cancellationToken);
            if (model2 == null)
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
            if (model2.IBan != model.IBan || model2.CardNumber != model.CardNumber)
            {
                model2.CurrentStep = 0;
            }
            model2.Title = model.Title;
            model2.IBan = model.IBan;
            model2.CardNumber = model.CardNumber;
            model2.NationalCode = model.NationalCode;
            model2.PhoneNumnber = model.PhoneNumnber;
            model2.Reason = model.Reason;

            await _WithdrawRequestInformationRepository.UpdateAsync(model2, cancellationToken, true);

            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            user.CardNumber = model.CardNumber;
            user.IBan = model.IBan;
            user.NationalCode = model.NationalCode;
            await _userRepository.UpdateAsync(user, cancellationToken, true);
            return Ok();
        }

        [HttpGet("Information/verified")]
        public virtual async Task<ActionResult> verifiedAsync(CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            var model = await _WithdrawRequestInformationRepository.TableNoTracking.Where(p => p.UserId == user.Id).ToListAsync(cancellationToken);
            var selectedItems = false;
            foreach (var item in model)
            {
                if (item.CurrentStep == 1)
                {
                    selectedItems = true;
                    break;
                }


            }
            return Ok(selectedItems);
        }
        [HttpPost("Information/{id}/upload")]
        public async Task<IActionResult> Upload(IFormFile file, [FromRoute] Guid id, CancellationToken cancellationToken)
        {
            try
            {
                var userId = HttpContext.User.Identity.GetUserId();
                var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
                var withdrawInformation = await _WithdrawRequestInformationRepository.Table.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, cancellationToken);
                if (withdrawInformation == null)
                {
                    throw new BadRequestException("کارت بانکی ثبت شده معتبر نیست");
                }

                var currentDirectory = Path.Combine("\\BmsStorage", "Content", "InformationAttachments", userId);
                if (!Directory.Exists(currentDirectory))
                {
                    Directory.CreateDirectory(currentDirectory);
                }


                if (file == null)
                    return BadRequest(Translate.file_not_found);

                var extension = Path.GetExtension(file.FileName)?.ToLower();
                var validFileTypes = new List<string> { ".jpeg", ".jpg", ".png" };
                if (!validFileTypes.Contains(extension))
                    return BadRequest(Translate.invalid_file_type);

                var response = new Models.Kyc.UploadResponseModel();

                if (file.Length > 0)
                {
                    var filename = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}{extension}";
                    var path = Path.Combine(currentDirectory, filename);
                    using (var stream = new MemoryStream())
                    {
                        await file.CopyToAsync(stream);
                        stream.Position = 0;

                        using (var uploadedImage = Image.FromStream(stream))
                        {
                            using (Image image = ResizeImage(uploadedImage, 800, 600))
                            {
                                image.Save(path, ImageFormat.Jpeg);
                            }
                        }
                    }
                    response.fileName = userId + @"/" + filename;
                    withdrawInformation.picture1 = userId + @"/" + filename;
                    await _WithdrawRequestInformationRepository.UpdateAsync(withdrawInformation, cancellationToken, true);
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
            var info = await _WithdrawRequestInformationRepository.Table.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, cancellationToken);

            if (info == null)
            {
                throw new BadRequestException("اطلاعات کارت معتبر نیست، اطلاعات درست بفرستید");
            }
          
            await _WithdrawRequestInformationRepository.DeleteAsync(info, CancellationToken.None, true);

            return Ok();
        }

        private Image ResizeImage(Image img, int maxWidth, int maxHeight)
        {
            if(img.Height < maxHeight && img.Width < maxWidth) return img;

            double xRatio = (double)img.Width / maxWidth;
            double yRatio = (double)img.Height / maxHeight;
            double ratio = Math.Max(xRatio, yRatio);
            int nnx = (int)Math.Floor(img.Width / ratio);
            int nny = (int)Math.Floor(img.Height / ratio);
            Bitmap cpy = new Bitmap(nnx, nny, PixelFormat.Format24bppRgb);
            using (Graphics gr = Graphics.FromImage(cpy))
            {
                // This is said to give best quality when resizing images
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.HighQuality;
               
                gr.DrawImage(img,
                    new Rectangle(0, 0, nnx, nny),
                    new Rectangle(0, 0, img.Width, img.Height),
                    GraphicsUnit.Pixel);
            }
            return cpy;
        }

        #region Amount Section

        [HttpPost("amounts")]
        public virtual async Task<ActionResult> CreateAmountAsync(WithdrawRequestAmountApiRequestModel model, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            
            var selectedInfo = await _WithdrawRequestInformationRepository.TableNoTracking
                            .Where(p => p.Id.ToString() == model.CardId)
                            .Where(p => p.UserId.ToString() == userId)
                            .Where(p=>p.CurrentStep == 1)
                            .ToListAsync(cancellationToken);

            if(selectedInfo.Count > 0)
            {
                var withdrawRequest = await _WithdrawRequestRepository.TableNoTracking
                                      .Where(p => p.UserId == user.Id).Where(p=>p.IsPaid == false).Where(p=>p.IsDeleted == false)
                                      .ToListAsync(cancellationToken);

                if(withdrawRequest.Count > 0) { return BadRequest("شما یک درخواست باز دارید"); }
                await _WithdrawRequestRepository.AddAsync(new WithdrawRequest
                {
                    Price = model.Price,
                    UserId = user.Id,
                    IBan = selectedInfo.First().IBan,
                    CardNumber = selectedInfo.First().CardNumber
                },cancellationToken,true);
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
