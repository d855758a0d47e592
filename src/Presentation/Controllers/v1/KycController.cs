/*
 * Handles a worker's identity records (KYC) over HTTP. A signed-in user submits one worker record
 * with document image paths and skill ids, can edit it later, and can read it back with its user,
 * skills and birth place. Images are sent first to the upload endpoint, which saves a resized JPEG
 * under a per-user folder and returns a relative name. Other endpoints build full image URLs from
 * that name for worker listings. Edits reset the record's Status to 0, and the category listing
 * shows only Status 1, so an edited worker drops out of that listing.
 */
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;
using Common;
using Symero.Apart.Presentation.Models.Kyc;
using WebFramework.Api;
using Symero.Apart.Utilities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Common.Exceptions;
using Symero.Apart.Utility.Utilities;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Translation;

namespace Symero.Apart.Presentation.Controllers.v1
{


    /// <summary>
    /// Version 1 endpoints for creating, editing, reading and listing worker records and for
    /// uploading their images.
    /// </summary>
    [ApiVersion("1")]

    public class KycController : BaseController
    {

        /// <summary>
        /// Read from the SiteSettings section in the constructor. Both listing endpoints put it
        /// before "/storage/content/KycAttachments/" when they build public image URLs.
        /// </summary>
        private readonly string _baseApiUrl;

        /// <summary>
        /// Used in create and update to turn the current UTC clock into Asia/Tehran wall-clock time
        /// before it is stored.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;


        private readonly UserManager<User> _userManager;

        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Workers> _workerRepository;
        private readonly IRepository<WorkerExpertise> _workerExpertiseRepository;
        private readonly IRepository<WorkerSkill> _workerSkillRepository;

        /// <summary>
        /// The time zone lookup by the IANA id "Asia/Tehran" runs once per controller instance. If
        /// the host cannot find that id, FindSystemTimeZoneById throws and the controller cannot be
        /// built.
        /// </summary>
        public KycController(IConfiguration configuration, UserManager<User> userManager, IRepository<WorkerSkill> workerSkillRepository, IRepository<User> userRepository, IRepository<Workers> workerRepository, IRepository<WorkerExpertise> workerExpertiseRepository)
        {

            SiteSettings siteSetting = configuration.GetSection("SiteSettings").Get<SiteSettings>();

            _baseApiUrl = siteSetting.BaseApiUrl;
            _userManager = userManager;
            _userRepository = userRepository;
            _workerRepository = workerRepository;
            _workerExpertiseRepository = workerExpertiseRepository;
            _workerSkillRepository = workerSkillRepository;

            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        }


    [HttpPost("Expert")]
    public async Task<IActionResult> CreateAsync(ExpertKycCreateRequestDto model, CancellationToken cancellationToken)
    {
        // The value saved below in CreatedAtUtc is this Tehran local time, not the raw UTC value.
        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
        try {
            var userId = HttpContext.User.Identity.GetUserId();
        // FirstAsync throws when no user matches. The catch below logs and rethrows that failure;
        // it does not become a NotFound.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // The lookup does not filter on IsDeleted, so any existing row for this user, soft-deleted
        // or not, blocks a second submission.
        var existingExpertKyc =
            await _workerRepository.Table.Where(e => e.UserId == user.Id)
                .FirstOrDefaultAsync(cancellationToken);

        if (existingExpertKyc != null)
        {
            throw new BadRequestException(Translate.kyc_register_user);
        }


        var expertKyc = new Workers
        {
            CreatedAtUtc = iranTime,
            UserId = user.Id,
            Gender = model.Gender,
            LastName = model.LastName,
            GeoLocation = model.GeoLocation,
            Address = model.Address,
            FatherName = model.FatherName,
            MarriageStatus = model.MarriageStatus,
            NationalCardImageUrl = model.NationalCardImageUrl,
            PersonalImageUrl = model.PersonalImageUrl,
            PlaceOfResidenceImageUrl = model.PlaceOfResidenceImageUrl,
            ProvinceId = model.ProvinceId,
            SignImageUrl = model.SignImageUrl,
            BirthCertificateFirstPageImageUrl = model.BirthCertificateFirstPageImageUrl,
            BirthCityId = model.BirthCityId,
            BirthDate = model.BirthDate,
            BirthProvinceId = model.BirthProvinceId,
            BusinessRelatedDocumentsImageUrl = model.BusinessRelatedDocumentsImageUrl,
            SANAImageUrl = model.SANAImageUrl,
            CityId = model.CityId,
            FirstName = model.FirstName,
            Type = model.Type,
            WaterAndElectricBillImageUrl = model.WaterAndElectricBillImageUrl
        };

        // The Id of the entity returned by AddAsync is the foreign key for every WorkerExpertise
        // row added in the loop below.
        var expertKycItem = await _workerRepository.AddAsync(expertKyc, cancellationToken);

        // Each skill id in the request becomes one WorkerExpertise row. Duplicate ids in the
        // request produce duplicate rows.
        foreach (var skill in model.Skills)
        {
            var expertKycSkills = new WorkerExpertise()
            {
                WorkerSkillId = skill,
                WorkerId = expertKycItem.Id
            };
            await _workerExpertiseRepository.AddAsync(expertKycSkills, cancellationToken);
        }

        return Ok(new ExpertKycCreateApiResponseModel
        {
            NewInsertedId = expertKycItem.Id
        });
        }
        catch (Exception ex)
        {
            
            // Only the inner exception's message is written, which is blank when there is none.
            // The bare throw then passes the original exception up with its stack intact.
            Console.WriteLine(ex.InnerException?.Message);
            throw;

        }
      

    }

    /// <summary>
    /// Replaces the caller's own record and its skill set. The route id must belong to the
    /// signed-in user.
    /// </summary>
    [HttpPut("{id}")]

    public async Task<IActionResult> UpdateAsync([FromRoute] Guid id, ExpertKycUpdateRequestDto model, CancellationToken cancellationToken)
    {

        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);
        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken);
        if (user == null)
        {
            return NotFound(Translate.user_not_found);
        }

        // Matching on both Id and UserId stops one user from editing another user's record.
        // Soft-deleted records are treated as missing.
        var existingExpertKyc = await _workerRepository.Table
                .Where(e => e.Id == id && e.UserId == user.Id && e.IsDeleted == false)
                .FirstOrDefaultAsync(cancellationToken);

        if (existingExpertKyc == null)
        {
            throw new BadRequestException(Translate.kyc_register_user);
        }

        existingExpertKyc.UpdatedAtUtc = iranTime;
        // Gender and Type are copied straight from the request. The other fields go through
        // Coalesce, which picks between the request value and the stored value, so partial
        // requests can keep existing data.
        existingExpertKyc.Gender = model.Gender;
        existingExpertKyc.LastName = model.LastName.Coalesce(existingExpertKyc.LastName);
        existingExpertKyc.FatherName = model.FatherName.Coalesce(existingExpertKyc.FatherName);
        existingExpertKyc.MarriageStatus = CoalesceHelper.Coalesce<int>(model.MarriageStatus, existingExpertKyc.MarriageStatus);
        existingExpertKyc.NationalCardImageUrl = model.NationalCardImageUrl.Coalesce(existingExpertKyc.NationalCardImageUrl);
        existingExpertKyc.PersonalImageUrl = model.PersonalImageUrl.Coalesce(existingExpertKyc.PersonalImageUrl);
        existingExpertKyc.PlaceOfResidenceImageUrl = model.PlaceOfResidenceImageUrl.Coalesce(existingExpertKyc.PlaceOfResidenceImageUrl);
        existingExpertKyc.ProvinceId = CoalesceHelper.Coalesce<Guid>(model.ProvinceId, existingExpertKyc.ProvinceId);
        existingExpertKyc.SignImageUrl = model.SignImageUrl.Coalesce(existingExpertKyc.SignImageUrl);
        existingExpertKyc.BirthCertificateFirstPageImageUrl = model.BirthCertificateFirstPageImageUrl.Coalesce(existingExpertKyc.BirthCertificateFirstPageImageUrl);
        existingExpertKyc.BirthCityId = model.BirthCityId.Coalesce(existingExpertKyc.BirthCityId);
        existingExpertKyc.BirthDate = model.BirthDate.Coalesce(existingExpertKyc.BirthDate);
        existingExpertKyc.BirthProvinceId = model.BirthProvinceId.Coalesce(existingExpertKyc.BirthProvinceId);
        existingExpertKyc.BusinessRelatedDocumentsImageUrl = model.BusinessRelatedDocumentsImageUrl.Coalesce(existingExpertKyc.BusinessRelatedDocumentsImageUrl);
        existingExpertKyc.SANAImageUrl = model.SANAImageUrl.Coalesce(existingExpertKyc.SANAImageUrl);
        existingExpertKyc.CityId = CoalesceHelper.Coalesce<Guid>(model.CityId, existingExpertKyc.CityId);
        existingExpertKyc.FirstName = model.FirstName.Coalesce(existingExpertKyc.FirstName);
        existingExpertKyc.Type = model.Type;
        existingExpertKyc.WaterAndElectricBillImageUrl = model.WaterAndElectricBillImageUrl.Coalesce(existingExpertKyc.WaterAndElectricBillImageUrl);
        // Any edit puts the record back to Status 0. GetExperts lists only Status 1, so the worker
        // is hidden from category listings until the status is set again elsewhere.
        existingExpertKyc.Status = 0;

        await _workerRepository.UpdateAsync(existingExpertKyc, cancellationToken);

        // Skills are replaced, not merged: every current link is deleted and the request's list is
        // then added back.
        var deleteListSkills = await _workerExpertiseRepository.Table
                .Where(s => s.WorkerId == existingExpertKyc.Id)
                .ToListAsync(cancellationToken);

        foreach (var skill in deleteListSkills)
        {
            await _workerExpertiseRepository.DeleteAsync(skill, cancellationToken);
        }

        // A missing skill list is treated as empty, so omitting Skills removes all of the worker's
        // skills.
        model.Skills ??= [];
        foreach (var skill in model.Skills)
        {
            var expertKycSkills = new WorkerExpertise
            {
                WorkerSkillId = skill,
                WorkerId = existingExpertKyc.Id
            };
            await _workerExpertiseRepository.AddAsync(expertKycSkills, cancellationToken);
        }

        return Ok();
    }

    [HttpGet("Expert/Me")]
    public async Task<IActionResult> GetMyExpertKycAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        if (string.IsNullOrEmpty(userId))
        {
            throw new BadRequestException(Translate.user_not_found);
        }

        // The navigation properties are loaded because the DTO mapping reads the user, each skill
        // through its expertise link, and the birth city and province.
        var worker = await _workerRepository.Table
            .Include(e => e.User)
            .Include(e => e.WorkerExpertise)
            .ThenInclude(we => we.WorkerSkill)
            .Include(e => e.BirthCity)
            .Include(e => e.BirthProvince)
            .Where(e => e.UserId.ToString() == userId && e.IsDeleted == false)
            .FirstOrDefaultAsync(cancellationToken);

        if (worker != null)
        {
            var model = worker.ToKycWithExpertKycWithUserAndSkillsDto();
            return Ok(model);
        }

        // Having no record is not an error: the caller gets 200 with an empty body instead of 404.
        return Ok();
    }

        [HttpPost("Upload")]
        public async Task<IActionResult> Upload(IFormFile file, CancellationToken cancellationToken)
        {
            try {
                var userId = HttpContext.User.Identity.GetUserId();

                var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

                // The leading backslash roots the folder at the current drive on Windows. Each
                // user gets a subfolder named by their id, created even when the request later
                // fails validation.
                var path = Path.Combine(@"\BmsStorage", "Content", "KycAttachments", userId);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                if (file == null)
                    return BadRequest(Translate.file_not_found);

                // The check uses only the client's file name, lower-cased. A name with no
                // extension gives an empty string, which is not in the list, so it is rejected.
                var extension = Path.GetExtension(file.FileName)?.ToLower();

                var allowedFileExtensions = new List<string>() { ".jpeg", ".jpg", ".png" };
                
                if (!allowedFileExtensions.Contains(extension))
                    return BadRequest(Translate.invalid_file_type);

                var response = new UploadResponseModel();

                // An empty file returns 200 with a response whose fileName is unset.
                if (file.Length > 0)
                {
                    // The name is the UTC time as yyyyMMdd-HHmmss, a hyphen, a random number from
                    // Generate(1000000, 9999999), then the original extension.
                    var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Symero.Apart.Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}{extension}";

                    var filePath = Path.Combine(path, fileName);

                    using var stream = new MemoryStream();

                    await file.CopyToAsync(stream);
                    // The stream is rewound because CopyToAsync leaves it at the end, and
                    // Image.FromStream must read from the start.
                    stream.Position = 0;

                    using var uploadedImage = System.Drawing.Image.FromStream(stream);
                    using var resizedImage = ResizeImage(uploadedImage, 800, 600);
                    // The output is always JPEG, even when the name ends in .png. Decode or save
                    // failures are caught below and returned as invalid_file.
                    resizedImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);

                    // The returned "userId/fileName" form is the relative path the listing
                    // endpoints append to the KycAttachments URL when a client stores it as
                    // PersonalImageUrl.
                    response.fileName = userId + "/" + fileName;
                    return Ok(response);
                }
                else
                {
                    return Ok(response);
                }
            }
            catch (Exception)
            {
                return BadRequest(Translate.invalid_file);
            }
        }

  
        /// <summary>
        /// Lists workers linked to the skill id in the route. They must be in the cityId given in
        /// the query string and have Status 1. Only names, score and a full image URL are returned.
        /// </summary>
        [HttpGet("Worker/All/Category/{id}")]
        public async Task<IActionResult> GetExperts([FromRoute] Guid id, Guid cityId, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();


            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
            if (user == null)
            {
                return NotFound(Translate.user_not_found);

            }


            // The projection builds the image URL from _baseApiUrl and the stored
            // PersonalImageUrl. A worker with no image gets a URL ending in the folder path.
            var query =await  _workerExpertiseRepository.TableNoTracking
                     .Include(s => s.Worker).Include(s=>s.Worker.City).Include(s=>s.Worker.Province)
                 .Where(e => e.WorkerSkillId == id &&e.Worker.CityId==cityId && e.Worker.Status == 1 )
                 .Select(f=> new{
                          f.Worker.FirstName,
                          f.Worker.LastName,
                          f.Worker.ScoreAverage,
                          PersonalImageFullPath = string.Format("{0}/storage/content/KycAttachments/{1}",this._baseApiUrl,f.Worker.PersonalImageUrl) 
                          }).ToListAsync(cancellationToken: cancellationToken);

            return Ok(query);

        }

    [HttpGet("Worker/Information/{id}")]
    public async Task<IActionResult> GetInformationWorker([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();


        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        if (user == null)
        {
            return NotFound(Translate.user_not_found);

        }


        // Only Id is filtered, with no Status or IsDeleted check. The result is a list that is
        // empty when the id is unknown.
        var query = await _workerRepository.TableNoTracking
                 .Where(e => e.Id==id)
                .Select(f => new
                {
                    f.FirstName,
                    f.LastName,
                    f.ScoreAverage,
                    PersonalImageFullPath = string.Format("{0}/storage/content/KycAttachments/{1}", this._baseApiUrl, f.PersonalImageUrl)
                }).ToListAsync(cancellationToken: cancellationToken);


        return Ok(query);

    }

        /// <summary>
        /// Shrinks an image to fit within maxWidth by maxHeight and keeps its aspect ratio. It
        /// never enlarges.
        /// </summary>
        private System.Drawing.Image ResizeImage(System.Drawing.Image img, int maxWidth, int maxHeight)
        {

            // Returns the same object when both sides are strictly smaller. The caller then
            // disposes it through both using variables.
            if (img.Height < maxHeight && img.Width < maxWidth) return img;
            var ratioX = (double)img.Width / maxWidth;
            var ratioY = (double)img.Height / maxHeight;
            // The larger ratio decides the scale. For 1600x900 into 800x600, ratioX is 2 and
            // ratioY is 1.5, so the ratio is 2 and the result is 800x450. An 800x400 image gets
            // ratio 1 and is redrawn at the same size.
            var ratio = Math.Max(ratioX, ratioY);
            var newWidth = (int)Math.Floor(img.Width / ratio);
            var newHeight = (int)Math.Floor(img.Height / ratio);
            // The 24-bit RGB format has no alpha channel, so PNG transparency is not kept in the
            // saved JPEG.
            var newImage = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(newImage))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                // The whole source rectangle is drawn into the new size in pixel units, with
                // bicubic interpolation for the downscale.
                g.DrawImage(img, new System.Drawing.Rectangle(0, 0, newWidth, newHeight), new System.Drawing.Rectangle(0, 0, img.Width, img.Height), System.Drawing.GraphicsUnit.Pixel);
            }
            return newImage;
        }
   
    }
}
