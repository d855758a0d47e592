/*
 * Serves an API for a worker-skill hierarchy and for the per-skill question tree used in service
 * requests. It also accepts image uploads for those requests. Both tree endpoints load flat rows
 * in one query, group them by ParentId and rebuild the hierarchy in memory through a recursive
 * local function, adding absolute URLs built from the configured BaseApiUrl. The upload path finds
 * the calling user and checks the file extension. It then decodes the image, shrinks it to fit
 * 800x600 and saves it as JPEG in a folder named after the user id.
 */
using System.Data;
using System.Drawing;
using Asp.Versioning;
using Common;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Data;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Services;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Presentation.Models.Kyc;
using Symero.Apart.Presentation.Models.Services;
using Symero.Apart.Utilities.Utilities;
using WebFramework.Api;
using static Symero.Apart.Presentation.Models.Services.ServiceRequestDto;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class ServicesController : BaseController
    {
        #region Constructor


        /// <summary>
        /// Root of every logo and question-image URL returned by the tree endpoints, read once from
        /// configuration in the constructor.
        /// </summary>
        private readonly string _baseApiUrl;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<WorkerSkill> _workerSkillRepository;
        private readonly IRepository<ServiceRequestForUser> _serviceRequestForUserRepository;
        private readonly IRepository<ServiceCategories> _serviceCategoryRepository;
        private readonly IRepository<Province> _provinceRepository;
        private readonly IRepository<City> _cityRepository;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<Unit> _unitRepository;
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<ServiceFactor> _serviceFactorRepository;
        private readonly IRepository<AspNetUserAddress> _userAddressRepository;

        public ServicesController(
            IConfiguration configuration,
            IRepository<User> userRepository,
            IRepository<WorkerSkill> workerSkillRepository,
            IRepository<ServiceRequestForUser> serviceRequestForUserRepository,
            IRepository<ServiceCategories> serviceCategoryRepository,
            IRepository<Province> provinceRepository,
            IRepository<City> cityRepository,
            IRepository<Building> buildingRepository,
            IRepository<Unit> unitRepository,
            IRepository<ServiceFactor> serviceFactor,
            IRepository<AspNetUserAddress> userAddressRepository)
        {
            _userRepository = userRepository;
            _workerSkillRepository = workerSkillRepository;
            _serviceRequestForUserRepository = serviceRequestForUserRepository;
            _serviceCategoryRepository = serviceCategoryRepository;
            // The configuration must contain a SiteSettings section, because BaseApiUrl is read
            // from the bound object with no null check.
            var siteSetting = configuration.GetSection("SiteSettings").Get<SiteSettings>();
            _baseApiUrl = siteSetting.BaseApiUrl;
            _provinceRepository = provinceRepository;
            _cityRepository = cityRepository;
            _buildingRepository = buildingRepository;
            _unitRepository = unitRepository;
            _serviceFactorRepository = serviceFactor;

            // Resolved once per controller instance; FindSystemTimeZoneById throws if the host
            // does not know this id, which would fail construction of the controller.
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");

            _userAddressRepository = userAddressRepository;
        }

        #endregion

        #region API Methods

        /// <summary>
        /// Returns the full skill forest: every row is loaded, and rows with a null ParentId become
        /// the roots at level 0.
        /// </summary>
        [HttpGet("Skills")]
        public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
        {
            // Get flat list of categories
            var categories = await _workerSkillRepository
                .Table
                .OrderBy(e => e.Code)
                .ToListAsync();

            // Convert to hierarchical structure starting from root (level 0)
            var categoryTree = BuildCategoryTree(categories);

            return Ok(categoryTree);
        }

        /// <summary>
        /// Returns one category with its direct children only. For example, if C has parent P, the
        /// query loads C and C's children, rootParentId becomes P, so C is the single root at level
        /// 0 and its children sit at level 1; grandchildren are not loaded. An unknown id gives
        /// rootParentId null, and since no loaded row has a null parent the result is an empty
        /// list.
        /// </summary>
        [HttpGet("Skills/category/{parentId}")]
        public virtual async Task<ActionResult> GetParentIdAsync([FromRoute] Guid parentId, CancellationToken cancellationToken)
        {
            // Get flat list of categories
            var categories = await _workerSkillRepository
                .Table
                .Where(e => e.ParentId == parentId || e.Id == parentId)
                .OrderBy(e => e.Code)
                .ToListAsync();

            // Convert to hierarchical structure starting from the requested category (level 0)
            var categoryTree = BuildCategoryTree(categories, rootParentId: categories.FirstOrDefault(e => e.Id == parentId)?.ParentId);

            return Ok(categoryTree);
        }

        [HttpGet("Skills/{id}")]
        public virtual async Task<ActionResult> GetCategoryAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            // Returns the raw entity rather than a DTO; FirstAsync throws when no skill has this
            // id.
            var skill = await _workerSkillRepository
                .Table
                .Where(p => p.Id == id)
                .FirstAsync();

            return Ok(skill);
        }

        /// <summary>
        /// The level argument only sets the number given to the roots; each deeper generation adds
        /// one.
        /// </summary>
        private List<ServiceCategoryDto> BuildCategoryTree(IEnumerable<WorkerSkill> skills, int level = 0, Guid? rootParentId = null)
        {
            // ToLookup accepts null keys, so lookup[null] finds the top-level rows, and indexing a
            // key with no rows yields an empty sequence, which gives every leaf an empty Children
            // list.
            var lookup = skills.ToLookup(c => c.ParentId);
            // The tree starts at the rows whose parent is rootParentId (null-parent rows unless
            // given). Level only sets the number assigned to the roots.
            return BuildTree(rootParentId, level, null);

            List<ServiceCategoryDto> BuildTree(Guid? parentId, int currentLevel, string? parentName)
            {
                // Siblings are re-sorted by Order here, so the Code ordering from the query only
                // settles ties. A logo value such as "a.png" becomes BaseApiUrl +
                // "/storage/content/Setting/Categories/a.png".
                return lookup[parentId]
                    ?.OrderBy(category => category.Order)
                    .Select(category => new ServiceCategoryDto
                    {
                        Id = category.Id,
                        Name = category.Name,
                        Code = category.Code,
                        Description = category.Description,
                        ParentListId = category.ParentId,
                        Level = currentLevel,
                        Order = category.Order,
                        ParentName = parentName,
                        Logo = _baseApiUrl + "/storage/content/Setting/Categories/" + category.Logo,
                        Children = BuildTree(category.Id, currentLevel + 1, category.Name)
                    })
                    .ToList() ?? new List<ServiceCategoryDto>();
            }
        }

        /// <summary>
        /// Returns the non-deleted question rows for one skill as a tree whose roots are rows with
        /// a null ParentId.
        /// </summary>
        [HttpGet("Service/Question/{skillId}")]
        public async Task<ActionResult> getServiceCategoryAsync([FromRoute] Guid skillId, CancellationToken cancellationToken)
        {
            // Get flat list of categories
            var categories = await _serviceCategoryRepository
                .Table
                .Where(p => p.ExpertSkillId == skillId)
                .Where(p => p.IsDeleted == false)
                .OrderBy(p => p.Pages).
                ToListAsync(cancellationToken);

            // A lookup keeps source order within each group and this builder does not re-sort, so
            // siblings stay in the Pages order of the query.
            var categoryTree = BuildServiceCategoryTree(categories);
            return Ok(categoryTree);
        }

        private List<ServiceCategory> BuildServiceCategoryTree(IEnumerable<ServiceCategories> categories, int level = 0)
        {
            // Deleted rows were filtered out before this point, so the children of a deleted row
            // are never reached and drop out of the tree together with it.
            var lookup = categories.ToLookup(c => c.ParentId);
            return BuildTree(null, level);

            List<ServiceCategory> BuildTree(Guid? parentId, int currentLevel)
            {
                // A question without an image gets null instead of a bare folder URL; otherwise
                // the path includes the skill id, e.g. .../Questions/{ExpertSkillId}/{Image}.
                return lookup[parentId]
                    ?.Select(categorySrv => new ServiceCategory
                    {
                        Id = categorySrv.Id,
                        Name = categorySrv.Name,
                        Description = categorySrv.Description,
                        ParentListId = categorySrv.ParentId,
                        Level = currentLevel,
                        IsActive = categorySrv.IsActive,
                        Image = string.IsNullOrEmpty(categorySrv.Image) ? null: _baseApiUrl + "/storage/content/Setting/Questions/" + categorySrv.ExpertSkillId + "/" + categorySrv.Image,
                        Option = categorySrv.Option,

                        Pages = categorySrv.Pages,

                        DetailTitle = categorySrv.DetailTitle,
                        Price = categorySrv.Price,
                        Unit = categorySrv.Unit,
                        Children = BuildTree(categorySrv.Id, currentLevel + 1)
                    })
                    .ToList() ?? new List<ServiceCategory>();
            }
        }

        /// <summary>
        /// The caller must be authenticated, because the user id from the identity names the
        /// storage folder and the user row is looked up before anything else.
        /// </summary>
        [HttpPost("Service/Question/Upload")]
        public async Task<IActionResult> uploadServiceCategoryImageAsync(IFormFile file, CancellationToken cancellationToken)
        {
            try
            {
                string userId = HttpContext.User.Identity.GetUserId();
                // If no user matches, FirstAsync throws and the catch below turns that into the
                // generic invalid-file response.
                User user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
                var uploadPath = Path.Combine("\\BmsStorage", "Content", "ServiceRequest", userId);

                // The folder is created before the file is checked, so a rejected request can
                // still leave an empty user folder behind.
                if (!Directory.Exists(uploadPath))
                {
                    Directory.CreateDirectory(uploadPath);
                }

                if (file == null)
                {
                    return BadRequest(Translate.file_not_found);
                }

                // Validation file for security
                var fileExtension = Path.GetExtension(file.FileName)?.ToLower();
                // The extension is lower-cased first, so ".PNG" passes; a name with no extension
                // gives an empty or null value, which is not in the list and is rejected.
                var allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };

                if (!allowedExtensions.Contains(fileExtension))
                {
                    return BadRequest(Translate.invalid_file_type);
                }

                var response = new UploadResponseModel();

                // An empty file passes validation but returns a response with no fileName set.
                if (file.Length > 0)
                {
                    // Resize the image should be first because whatever we are going to 
                    // use the file remove from the store and avoid upload harmful file to server
                    var fileName = DateTime
                            .UtcNow
                            .ToString("yyyyMMdd-HHmmss") +
                        '-' +
                        RandomGenerator.Generate(1000000, 9999999)
                        + fileExtension;

                    // The stored name has the shape yyyyMMdd-HHmmss-NNNNNNN plus the original
                    // extension, but the content is always written as JPEG whatever that extension
                    // says.
                    var filePath = Path.Combine(uploadPath, fileName);

                    // Create a temporary memory stream to hold the resized image
                    using (var stream = new MemoryStream())
                    {
                        await file.CopyToAsync(stream);
                        stream.Position = 0; // Reset the stream position
                        // Content that cannot be decoded as an image makes FromStream throw, so a
                        // renamed non-image is rejected through the catch block.
                        using (var image = System.Drawing.Image.FromStream(stream))
                        {
                            // Resize the image
                            using (var resizedImage = ResizeImage(image, 800, 600)) // Set your max width and height here
                            {
                                // Save the resized image
                                resizedImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                    }

                    // The returned name is relative to the ServiceRequest folder, as
                    // userId/fileName, so clients never see the server path.
                    response.fileName = userId + '/' + fileName;

                    return Ok(response);
                }

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including missing user, I/O and decoding errors,
                // returns the same message and discards the exception details.
                return BadRequest(Translate.invalid_file);
            }
        }

        /// <summary>
        /// Fits the image within maxWidth x maxHeight while keeping its aspect ratio, and never
        /// enlarges it.
        /// </summary>
        private Image ResizeImage(Image img, int maxWidth, int maxHeight)
        {
            // Check if the image dimensions are smaller than max dimensions
            if (img.Height < maxHeight && img.Width < maxWidth)
            {
                // Both sides must be strictly smaller, so an 800x500 image still goes through the
                // redraw: the ratios are 1.0 and about 0.83, the scale factor is 1.0 and the copy
                // keeps 800x500.
                return img; // No need to resize
            }

            // Get the scale factor to maintain aspect ratio
            var widthRatio = (double)img.Width / maxWidth;
            var heightRatio = (double)img.Height / maxHeight;
            // The larger ratio decides the scale, so the tighter side hits its limit. For example,
            // 1600x900 gives ratios 2.0 and 1.5, so the factor is 2.0 and the result is 800x450.
            var scaleFactor = Math.Max(widthRatio, heightRatio);

            // Calculate the new image dimensions
            int newWidth = (int)Math.Floor(img.Width / scaleFactor);
            int newHeight = (int)Math.Floor(img.Height / scaleFactor);

            // Create the resized bitmap
            var bitmap = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // The image is redrawn from its full source rectangle into the smaller bitmap with
            // high-quality bicubic sampling.
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Improve the image quality while resizing
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(img, new System.Drawing.Rectangle(0, 0, newWidth, newHeight),
                                       new System.Drawing.Rectangle(0, 0, img.Width, img.Height),
                                       GraphicsUnit.Pixel);
            }

            // A new 24-bit RGB bitmap with no alpha channel, owned and disposed by the caller.
            return bitmap;
        }
        #endregion
    }
}
