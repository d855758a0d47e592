/*
 * Serves versioned HTTP endpoints for building announcements. Managers create, edit, list and
 * attach an image to announcements, and residents list the ones aimed at their units or buildings.
 * Every action first finds the caller from the user id claim. It then checks the caller's rights
 * through the user, building, unit and unit resident repositories before it reads or writes
 * announcements. Manager rights come from a building's Managers collection, and resident
 * visibility comes from UnitResident rows. An upload needs an existing announcement, because it
 * stores the path of the resized JPEG in that record's Attachment.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Claims;
using Symero.Apart.Domain.Announcement;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Settings;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Models.Announcement;
using Symero.Apart.Presentation.Models.Kyc;
using Symero.Apart.Utilities.Utilities;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;


/// <summary>
/// Exposed under API version 1.
/// </summary>
[ApiVersion("1")]
public class AnnouncementController : BaseController
{
    /// <summary>
    /// Entities that are later changed are loaded through Table, and most read-only lists use
    /// TableNoTracking.
    /// </summary>
    private readonly IRepository<Announcement> _announcementRepository;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<UnitResident> _unitResidentRepository;

    public AnnouncementController(IRepository<Announcement> announcementRepository,
       IRepository<User> userRepository, IRepository<Building> buildingRepository, IRepository<Unit> unitRepository, IRepository<UnitResident> unitResidentRepository)
    {
        _announcementRepository = announcementRepository;
        _userRepository = userRepository;
        _buildingRepository = buildingRepository;
        _unitRepository = unitRepository;
        _unitResidentRepository = unitResidentRepository;
    }

    [HttpGet("Manager")]
    public async Task<IActionResult> GetAnnouncmentForManegerAsync(CancellationToken cancellationToken)
    {
        // The claim is parsed as a long here, so a non-numeric claim makes long.Parse throw before
        // any query runs.
        var userId = long.Parse(HttpContext.User.Identity.GetUserId());

        var user = await _userRepository.Table
            .FirstOrDefaultAsync(p => p.Id == userId, cancellationToken);
        if (user is null)
        {
            throw new BadRequestException(Translate.invalid_user_name);
        }


        // Lists only announcements the caller wrote, newest first, with Building loaded.
        // Announcements by other managers of the same building are left out.
        var announcements = await _announcementRepository.TableNoTracking
            .Include(p => p.Building)
            .Where(p => p.UserId == user.Id)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync(cancellationToken);
        return Ok(announcements);
    }

    [HttpGet("User")]
    public async Task<IActionResult> GetAnnouncmentForUnitAsync(CancellationToken cancellationToken)
    {
        var userId = long.Parse(HttpContext.User.Identity.GetUserId());

        var user = await _userRepository.Table
            .FirstOrDefaultAsync(p => p.Id == userId, cancellationToken);
        if (user is null)
        {
            throw new BadRequestException(Translate.invalid_user_name);
        }

        // Visibility is resolved in three steps: the units the caller lives in, then the buildings
        // of those units, then the announcements aimed at either.
        var unitResidents = await _unitResidentRepository.TableNoTracking
            .Where(u => u.UserId == user.Id)
            .ToListAsync(cancellationToken);

        var unitIds = unitResidents.Select(u => u.UnitId).ToList();

        var units = await _unitRepository.TableNoTracking
            .Where(u => unitIds.Contains(u.Id))
            .ToListAsync(cancellationToken);

        var buildingsIds = units.Select(u => u.BuildingId).ToList();

        // A resident of unit 5 in building 2 gets the announcements for unit 5 and the
        // building-wide ones (UnitId null) for building 2. An announcement aimed at unit 6 of
        // building 2 is not returned.
        var announcements = await _announcementRepository.TableNoTracking
            .Include(p => p.Unit)
            .Include(p => p.Building)
            .Where(p => unitIds.Contains(p.UnitId.Value) || (p.UnitId == null && buildingsIds.Contains(p.BuildingId)))
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync(cancellationToken);
        return Ok(announcements);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetAnnouncmentByIdAsync([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        // Here the id is compared as a string, and FirstAsync throws when no user matches instead
        // of returning null.
        var user = await _userRepository.TableNoTracking
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        var announcement = await _announcementRepository.Table
            .Include(p => p.Building)
            .ThenInclude(p => p.Managers)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        // An unknown id and an announcement in a building the caller does not manage both give an
        // OK response with a null body, so the two cases look the same to the caller.
        if (announcement is not null)
        {
            var managers = announcement.Building.Managers;

            if (managers.Any(p => p.UserId == user.Id))
            {
                return Ok(announcement);
            }
        }

        return Ok(null);
    }

    [HttpPost]
    public async Task<ActionResult> CreateAsync(AnnouncementCreateApiRequestModel model, CancellationToken cancellationToken)
    {

        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // The building must exist and must list the caller among its managers, and both failures
        // give the same invalid_building_id error.
        var building = await _buildingRepository.Table
            .Where(p => p.Id == model.BuildingId && p.Managers.Any(q => q.UserId == user.Id))
            .FirstOrDefaultAsync();
        if (building is null)
        {
            throw new BadRequestException(Translate.invalid_building_id);
        }

        // A unit narrows the announcement to that one unit and must belong to the chosen building.
        // A null UnitId makes the announcement building-wide, which is the case the resident
        // listing matches on.
        if (model.UnitId != null)
        {
            var unit = await _unitRepository.Table.Where(p => p.Id == model.UnitId)
                .Where(p => p.BuildingId == model.BuildingId).FirstOrDefaultAsync();
            if (unit is null)
            {
                throw new BadRequestException(Translate.invalid_unit_id);
            }
        }

        // New announcements start active and record the caller as author, and the manager listing
        // and the update endpoint both filter on that author.
        var newAnnouncement = await _announcementRepository.AddAsync(new Announcement
        {
            BuildingId = model.BuildingId,
            UnitId = model.UnitId,
            UserId = user.Id,
            Title = model.Title,
            Description = model.Description,
            ExpiredAtUtc = model.ExpiredAtUtc,
            IsActive = true


        }, cancellationToken);

        return Ok(new AnnouncementCreateApiResponseModel
        {
            NewInsertedId = newAnnouncement.Id
        });
    }

    [HttpPost("{id}/Upload")]
    public async Task<IActionResult> UploadAnnouncementAttachment(IFormFile file, [FromRoute] Guid id,CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // Any manager of the announcement's building may attach a file, not only its author.
        var announcement = await _announcementRepository.Table.Where(p => p.Id == id && p.Building.Managers.Any(q => q.UserId == user.Id))
            .FirstOrDefaultAsync(cancellationToken);

        if (announcement is null)
        {
            throw new BadRequestException(Translate.invalid_announcement);
        }

        try
        {        
            

                // Files are grouped per uploading user under a fixed root, and this directory is
                // created before the upload itself is validated.
                var fileDirectory = Path.Combine("\\BmsStorage", "Content", "AnnouncementAttachments", $"{userId}");

                if (!Directory.Exists(fileDirectory))
                    Directory.CreateDirectory(fileDirectory);


                if (file is null)
                {
                    return BadRequest(Translate.file_not_found);
                }

                // The extension comes from the client-supplied name and is lower-cased, so ".JPG"
                // passes. The content is only checked later, when Image.FromStream decodes it.
                var fileExtension = Path.GetExtension(file.FileName)?.ToLower();

                var allowedExtensions = new List<string>() { ".jpeg", ".jpg", ".png" };

                var isAllowed = allowedExtensions.Contains(fileExtension);
                if (!isAllowed)
                {
                    return BadRequest(Translate.invalid_file_type);
                }

                UploadResponseModel output = new();

                // A zero-length file returns an empty UploadResponseModel and leaves the
                // announcement's Attachment unchanged.
                if (file.Length > 0)
                {
                    // The name joins the UTC time down to the second with a number RandomGenerator
                    // draws for the range 1000000 to 9999999, and keeps the uploaded extension.
                    var newFileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{fileExtension}";
                    var filePath = Path.Combine(fileDirectory, newFileName);

                    using (var inputStream = new MemoryStream())
                    {
                        // Buffering the upload in memory gives the decoder a stream it can seek,
                        // which is why the position must go back to the start after copying.
                        await file.CopyToAsync(inputStream);
                        inputStream.Position = 0; // Reset the position to the beginning
                        using (var image = Image.FromStream(inputStream))
                        {
                            using (var resizedImage = ResizeImage(image, 800, 600)) // Example dimensions (800x600)
                            {
                                // Whatever the extension, the pixels are written in JPEG format,
                                // so a ".png" name can hold JPEG data.
                                resizedImage.Save(filePath, ImageFormat.Jpeg);
                            }
                        }
                    }
                    // The stored value is relative to the storage root (user folder plus file
                    // name) and replaces any earlier attachment.
                    output.fileName = $"{userId}/{newFileName}";

                    announcement.Attachment = $"{userId}/{newFileName}";
                    await _announcementRepository.UpdateAsync(announcement, cancellationToken);
                    return Ok(output);
                }
                else
                {
                    return Ok(output);
                }

          
        }
        catch (Exception)
        {
            // Any exception in the block, including content that does not decode as an image,
            // becomes an invalid_file response instead of propagating.
            return BadRequest(Translate.invalid_file);
        }
    }


    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateManagerAnnouncementAsync([FromRoute] Guid id,
        AnnouncementCreateApiRequestModel model, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table
            .FirstAsync(p => p.Id.ToString() == userId, cancellationToken);


        if (user is null)
        {
            throw new BadRequestException(Translate.invalid_user_name);
        }

        // Only the announcement's author may edit it, and the target building must also be managed
        // by the caller, so an author who is no longer a manager is refused.
        var announcement = await _announcementRepository.Table
            .Include(p => p.Building)
            .Where(p => p.UserId == user.Id && p.Id == id)
            .FirstOrDefaultAsync(cancellationToken);

        if (announcement is null)
        {
            throw new BadRequestException(Translate.invalid_announcement);
        }

        // Manager user ids are compared as strings against the raw claim value.
        var building = await _buildingRepository.Table
            .Include(p => p.Managers)
            .Where(p => p.Id == model.BuildingId && p.Managers.Any(q => q.UserId.ToString() == userId))
            .FirstOrDefaultAsync();
        if (building is null)
        {
            throw new BadRequestException(Translate.invalid_building_id);
        }

        // A missing UnitId keeps the existing unit target instead of making the announcement
        // building-wide.
        if (model.UnitId.HasValue)
        {
            var unit = await _unitRepository.Table.Where(p => p.Id == model.UnitId)
                .Where(p => p.BuildingId == model.BuildingId).FirstOrDefaultAsync();
            if (unit is null)
            {
                throw new BadRequestException(Translate.invalid_unit_id);
            }
            announcement.UnitId = model.UnitId.Value;
        }

        // Setting the Building navigation moves the announcement to the new building. IsActive,
        // UserId and Attachment are left as they were.
        announcement.Building = building;
        announcement.Title = model.Title;
        announcement.Description = model.Description;
        announcement.ExpiredAtUtc = model.ExpiredAtUtc;


        await _announcementRepository.UpdateAsync(announcement, cancellationToken);

        return Ok();
    }

    /// <summary>
    /// Scales an image down to fit within maxWidth by maxHeight, keeps its aspect ratio and never
    /// scales up.
    /// </summary>
    private System.Drawing.Image ResizeImage(System.Drawing.Image img, int maxWidth, int maxHeight)
    {

        // Only an image strictly smaller on both sides is returned as it is. One that equals a
        // limit is redrawn, at its own size when that limit decides the ratio.
        if (img.Height < maxHeight && img.Width < maxWidth) return img;

        double ratioX = (double)img.Width / maxWidth;
        double ratioY = (double)img.Height / maxHeight;
        // The larger ratio wins so that both sides fit. For 1600x900 the ratios are 2 and 1.5, so
        // the ratio is 2 and the result is 800x450. For 700x650 they are 0.875 and about 1.083,
        // which gives 646x600.
        double ratio = Math.Max(ratioX, ratioY);

        var newWidth = (int)Math.Floor(img.Width / ratio);
        var newHeight = (int)Math.Floor(img.Height / ratio);

        // The new bitmap has no alpha channel, so any transparency in the source is lost when it
        // is drawn.
        var newImage = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(newImage))
        {
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
        }

        return newImage;
    }
}
