/*
 * Serves the signed-in user's own profile: reading it, updating personal fields, and storing or
 * removing a profile picture on the local file system. Each action resolves the current user from
 * the identity claim, loads the tracked user row, and saves changes through the user repository.
 * An uploaded picture is decoded, shrunk to fit within 800x600 by ResizeImage, and written as JPEG
 * into a per-user folder. Only the file name is kept in the user's ProfilePicture field, and the
 * read action rebuilds a display path from it or falls back to a gender-based default image.
 */
using Asp.Versioning;
using Common.Exceptions;
using Common;
using Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.WebInfra.ValidateNationalCode;
using Symero.Apart.Presentation.Models.Kyc;
using Symero.Apart.Presentation.Models.Profile;
using WebFramework.Api;
using Symero.Apart.Utilities.Utilities;
using Path = System.IO.Path;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class ProfileController : BaseController
{
    private readonly IRepository<User> _userRepository;
    private readonly IWebHostEnvironment _environment;
    private readonly IRepository<UserPayment> _userPaymentRepository;

    public ProfileController(IRepository<User> userRepository, IWebHostEnvironment environment, IRepository<UserPayment> userPaymentRepository)
    {
        _userRepository = userRepository;
        _environment = environment;
        _userPaymentRepository = userPaymentRepository;
    }

    [HttpGet]
    public async Task<IActionResult> GetAsync(CancellationToken cancellationToken)
    {
        // The user is found by comparing the Id's string form with the claim value; FirstAsync
        // throws if no row matches, so a user with no record gets an exception rather than an
        // empty result.
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        var userFolderAddress = Path.Combine(@"storage", @"Content", @"ProfilePictures", userId);
        var defaultFolderAddress = Path.Combine(@"storage", @"Content", @"defaults");
        // A Gender of exactly 1 picks the male default and any other value picks the female
        // default; when a picture name is stored, the path is the user's folder plus that name.
        var imagePath = string.IsNullOrEmpty(user.ProfilePicture) ? user.Gender == 1 ? defaultFolderAddress + "/DefaultProfilePicure-Male.jpg" : defaultFolderAddress + "/DefaultProfilePicure-Female.jpg" : userFolderAddress + "/" + user.ProfilePicture;

        // TotalDebts is summed in the database over this user's payments whose IsPaid is false,
        // using a no-tracking query.
        ProfileGetApiResponseModel resultModel = new()
        {
            Id = user.Id,
            FirstName = user.FirstName!,
            LastName = user.LastName!,
            Username = user.UserName!,
            Gender = user.Gender,
            ProfilePictureAddress = imagePath,
            LastLoginAtUtc = user.LastLoginAtUtc,
            TotalDebts = await _userPaymentRepository.TableNoTracking.Where(p => p.UserId == user.Id && !p.IsPaid).SumAsync(p => p.Amount, cancellationToken),
            BirthdayAtUtc = user.BirthDateInUtc,
            NationalCode = user.NationalCode,
            IBan = user.IBan,
            CardNumber = user.CardNumber
        };
        return Ok(resultModel);
    }

    [HttpPut]
    public async Task<IActionResult> UpdateAsync(ProfileUpdateApiRequestModel model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // The national code is checked before any field is assigned, so a rejected request leaves
        // the user row unchanged.
        var codemeliStatus = ValidateNationalCode.NationalCode(model.NationalCode);
        if (!codemeliStatus)
            throw new BadRequestException(Translate.invalid_codemeli);

        user.FirstName = model.FirstName;
        user.LastName = model.LastName;
        user.Gender = model.Gender;
        user.BirthDateInUtc = model.BirthDateInUtc;
        user.NationalCode = model.NationalCode;
        await _userRepository.UpdateAsync(user, cancellationToken);

        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<IActionResult> UploadProfilePicture(IFormFile file, CancellationToken cancellationToken)
    {
        try
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
            // Pictures are written under a per-user folder named after the user id claim, and
            // RemoveProfilePicture deletes from the same base folder.
            var userFolderAddress = Path.Combine("\\BmsStorage", @"Content", @"ProfilePictures", userId);


            // The folder is created before the file is checked, so it can exist even when the
            // upload is then rejected.
            if (!Directory.Exists(userFolderAddress))
            {
                Directory.CreateDirectory(userFolderAddress);
            }
            if (file == null)
            {
                return BadRequest(Translate.file_not_found);
            }

            // The extension is lowercased before the check, so ".JPG" passes; a name without an
            // extension gives an empty or null value that is not in the list and is rejected.
            var fileExtension = Path.GetExtension(file.FileName)?.ToLower();
            var allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };
            if (!allowedExtensions.Contains(fileExtension))
            {
                return BadRequest(Translate.invalid_file_type);
            }

            var response = new UploadResponseModel();

            // An empty file is not saved; the response is returned with no file name and the user
            // is left unchanged.
            if (file.Length > 0)
            {
                // The name is the UTC time as yyyyMMdd-HHmmss, a dash, a random number between
                // 1000000 and 9999999, and the original extension, so two uploads in the same
                // second are unlikely to collide.
                var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{fileExtension}";
                var filePath = Path.Combine(userFolderAddress, fileName);

                using (var stream = new MemoryStream())
                {
                    // The whole upload is buffered in memory, and the position must go back to 0
                    // before decoding because copying leaves it at the end.
                    await file.CopyToAsync(stream);

                    // تبدیل استریم به Image
                    stream.Position = 0;
                    using (var image = Image.FromStream(stream))
                    {
                        // تغییر اندازه تصویر در صورت نیاز
                        using (var resizedImage = ResizeImage(image, 800, 600)) // تغییر اندازه به 800x600
                        {
                            // ذخیره تصویر به فرمت JPEG
                            resizedImage.Save(filePath, ImageFormat.Jpeg);
                        }
                    }
                }
                // The client gets "userId/fileName", while the user row keeps only the bare file
                // name.
                response.fileName = userId + "/" + fileName;
                user.ProfilePicture = fileName;
                await _userRepository.UpdateAsync(user, cancellationToken);
                return Ok(response);
            }

            return Ok(response);
        }
        catch (Exception)
        {
            // Any failure in the upload, including a file whose content is not a decodable image
            // or a missing user row, becomes the same bad-request reply.
            return BadRequest(Translate.invalid_file);
        }
    }

    /// <summary>
    /// The leading slash makes this an absolute route, so it is not combined with the controller's
    /// route prefix.
    /// </summary>
    [HttpDelete(@"/profilePicture")]
    public async Task<IActionResult> RemoveProfilePicture(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // With no stored picture there is nothing to delete, and the request still succeeds.
        if (string.IsNullOrEmpty(user.ProfilePicture))
        {
            return Ok();
        }
        var filePath = Path.Combine("\\BmsStorage", @"Content", @"ProfilePictures", userId, user.ProfilePicture);
        if (System.IO.File.Exists(filePath))
        {
            System.IO.File.Delete(filePath);
        }

        // The field is cleared even when the file was already gone from disk, so GetAsync falls
        // back to the default image.
        user.ProfilePicture = null;
        await _userRepository.UpdateAsync(user, cancellationToken);

        return Ok();
    }

    /// <summary>
    /// Scales by the larger of the width and height ratios so the result fits inside the box with
    /// its aspect kept; for example 1600x900 gives ratios 2 and 1.5, so it is divided by 2 to
    /// 800x450.
    /// </summary>
    private Image ResizeImage(Image img, int maxWidth, int maxHeight)
    {
        // An image smaller than the box on both sides is returned as the same instance, not a
        // copy; an image exactly 800 wide gets ratio 1 and is redrawn at its own size.
        if (img.Height < maxHeight && img.Width < maxWidth) return img;

        double ratioX = (double)img.Width / maxWidth;
        double ratioY = (double)img.Height / maxHeight;
        double ratio = Math.Max(ratioX, ratioY);

        var width = (int)Math.Floor(img.Width / ratio);
        var height = (int)Math.Floor(img.Height / ratio);
        // The new bitmap is 24-bit RGB with no alpha channel, and the source is drawn with bicubic
        // interpolation across the whole target rectangle.
        var newImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(newImage))
        {
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(img, new Rectangle(0, 0, width, height), new Rectangle(0, 0, img.Width, img.Height),
                GraphicsUnit.Pixel);
        }

        return newImage;
    }
}
