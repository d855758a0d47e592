/*
 * Serves MVC pages for managing a hierarchy of expert-skill categories: listing, creating,
 * editing, soft-deleting, and removing a category's logo. Each page that needs the category picker
 * first loads all rows through ListCategories. ListCategories builds a parent/child tree with
 * BuildCategoryTree and then flattens it in depth-first order with FlattenCategoryTree, so each
 * child directly follows its parent. Uploaded logos go through UploadImageAsync, which checks the
 * extension, shrinks the image with ResizeImage and saves it as JPEG under a fixed storage folder.
 * Only the stored file name is kept in the category's Logo.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.KYC;
using Symero.Apart.Presentation.Models.Services;
using Symero.Apart.Utilities.Utilities;

namespace Symero.Apart.Presentation.Controllers.Home;

public class CategoryController : Controller
{
    /// <summary>
    /// Resolved once per controller instance and used to stamp creation and deletion times in the
    /// "Asia/Tehran" zone.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<ExpertSkill> _expertSkillsRepository;


    public CategoryController(IRepository<ExpertSkill> expertSkillsRepository)
    {
        _expertSkillsRepository = expertSkillsRepository;
        // FindSystemTimeZoneById throws if the host has no zone with this id, so constructing the
        // controller fails on such a machine.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    [NonAction]
    public async Task<IActionResult> ListCategories()
    {
        // Loads every row, ordered by CreatedAtUtc, so siblings in the tree keep that order.
        var categories = await _expertSkillsRepository.Table.OrderBy(i => i.CreatedAtUtc).ToListAsync();

        var categoryTree = BuildCategoryTree(categories);

        var flatCategoryList = FlattenCategoryTree(categoryTree);

        // Always returns Ok here; the callers' OkObjectResult checks and their 500 branches depend
        // on this result type.
        return Ok(flatCategoryList);
    }

    #region Method

    [NonAction]
    public List<ServiceCategoryDto> BuildCategoryTree(IEnumerable<ExpertSkill> expertSkill, int level = 0)
    {
        // Groups rows by ParentId; indexing a lookup with a key it lacks yields an empty sequence,
        // so leaves get an empty Children list.
        var lookup = expertSkill.ToLookup(c => c.ParentId);

        // Recursively builds the subtree for one parent, giving each node its depth and its
        // parent's name.
        List<ServiceCategoryDto> BuildHierarchy(Guid? parentId, int currentLevel, string parentName)
        {
            return lookup[parentId]?
                .Select(category => new ServiceCategoryDto
                {
                    Id = category.Id,
                    Name = category.Name,
                    Code = category.Code,
                    Description = category.Description,
                    ParentListId = category.ParentId,
                    Level = currentLevel,
                    ParentName = parentName,
                    Logo = category.Logo,
                    Children = BuildHierarchy(category.Id, currentLevel + 1, category.Name)
                })
                .ToList() ?? new List<ServiceCategoryDto>();
        }

        // Starts from rows with a null ParentId; a row whose parent is not in the input is
        // reachable from no root and is left out.
        return BuildHierarchy(null, level, null);
    }

    [NonAction]
    public List<ServiceCategoryDto> FlattenCategoryTree(List<ServiceCategoryDto> categoryTree)
    {
        var flatList = new List<ServiceCategoryDto>();

        // Pre-order walk: a node is added before its children. For root A with children B and C,
        // where B has child D, the result is A, B, D, C.
        void Traverse(ServiceCategoryDto category)
        {
            flatList.Add(category);
            foreach (var child in category.Children)
            {
                Traverse(child);
            }
        }

        foreach (var category in categoryTree)
        {
            Traverse(category);
        }

        return flatList;
    }

    [HttpGet("home/categories")]
    public async Task<IActionResult> categories()
    {
        var result = await ListCategories();
        // The category list arrives as Value; the same list feeds both ViewBag and the view model.
        if (result is OkObjectResult okResult)
        {
            ViewBag.CategorySelectList = okResult.Value;
            return View("~/Views/Home/Category/Categories.cshtml", okResult.Value);
        }

        return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
    }

    [HttpGet("home/categories/create")]
    public async Task<IActionResult> createCategory()
    {
        var result = await ListCategories();
        if (result is OkObjectResult okResult)
        {
            ViewBag.CategorySelectList = okResult.Value;

            return View("~/Views/Home/Category/CreateCategory.cshtml", okResult.Value);
        }

        return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
    }

    [HttpPost("home/categories/create")]
    public async Task<IActionResult> Categories(IFormFile cat_file, string cat_name, string cat_description, string cat_code,
        string cat_subscribe, string cat_statusServices, string cat_statusResident, CancellationToken cancellationToken)
    {
        var utcNow = DateTime.UtcNow;
        // The converted local time, not utcNow, is what gets stored in CreatedAtUtc below.
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // With an empty name the form is shown again with an error message, and nothing is saved.
        if (string.IsNullOrEmpty(cat_name))
        {
            ViewData["ErrorMessage"] = "نام دسته بندی را پر کنید";

            var result = await ListCategories();
            if (result is OkObjectResult okResult)
            {
                ViewBag.CategorySelectList = okResult.Value;
                return View("~/Views/Home/Category/CreateCategory.cshtml", okResult.Value);
            }
        }

        var uploadPath = Path.Combine("\\BmsStorage", "Content", "Setting", "Categories");
        if (!Directory.Exists(uploadPath))
        {
            Directory.CreateDirectory(uploadPath);
        }

        string? logoUrl = null;
        if (cat_file != null)
        {
            logoUrl = await UploadImageAsync(cat_file);
        }

        Guid? parentId = null;
        // A missing or non-Guid parent value leaves ParentId null, so the new category becomes a
        // root.
        if (!string.IsNullOrEmpty(cat_subscribe) && Guid.TryParse(cat_subscribe, out var parsedParentId))
        {
            parentId = parsedParentId;
        }

        var category = new ExpertSkill
        {
            Id = Guid.NewGuid(),
            Name = cat_name,
            Description = cat_description,
            Code = cat_code,
            CreatedAtUtc = iranTime,
            IsDeleted = false,
            Order = 1,
            ParentId = parentId,
            statusServices = cat_statusServices,
            statusResident = cat_statusResident,
            Logo = logoUrl,
        };

        await _expertSkillsRepository.AddAsync(category, cancellationToken);
        // Redirects after a successful post, so refreshing the list page does not submit the form
        // again.
        return Redirect("/home/categories");
    }

    [HttpGet("home/categories/{id}/edit")]
    public async Task<IActionResult> EditCategory(Guid id, CancellationToken cancellationToken)
    {
        // Soft-deleted categories are treated as not found.
        var category = await _expertSkillsRepository.Table
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted, cancellationToken);

        if (category == null)
        {
            return NotFound("دسته‌بندی یافت نشد.");
        }
        else
        {
            var result = await ListCategories();
            if (result is OkObjectResult okResult)
            {
                ViewBag.CategorySelectList = okResult.Value;
                ViewBag.CategoryEdit = category;
                return View("~/Views/Home/Category/Categories_edit.cshtml");
            }

            return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
        }
    }

    [HttpPost("home/categories/{id}/update")]
    public async Task<IActionResult> EditCategoryStore(IFormFile cat_file, Guid id, string cat_name, string cat_description,
        string cat_code,
        string cat_subscribe, string cat_statusServices, string cat_statusResident, CancellationToken cancellationToken)
    {
        var category = await _expertSkillsRepository.Table
               .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted, cancellationToken);

        if (category == null)
        {
            return NotFound("دسته‌بندی یافت نشد.");
        }

        var uploadPath = Path.Combine("\\BmsStorage", "Content", "Setting", "Categories");
        if (!Directory.Exists(uploadPath))
        {
            Directory.CreateDirectory(uploadPath);
        }

        string? logoUrl = null;
        if (cat_file != null)
        {
            logoUrl = await UploadImageAsync(cat_file);
        }

        // Guid.Parse throws FormatException for non-empty text that is not a Guid. An empty value
        // keeps the current parent, so this form cannot turn a child into a root.
        if (!string.IsNullOrEmpty(cat_subscribe))
        {
            category.ParentId = Guid.Parse(cat_subscribe);
        }

        category.Name = cat_name;
        category.Description = cat_description;
        category.Code = cat_code;
        category.statusServices = cat_statusServices;
        category.statusResident = cat_statusResident;
        // Keeps the old logo when no file was sent. UploadImageAsync returns an empty string, not
        // null, for a zero-length file, which replaces the logo.
        category.Logo = logoUrl ?? category.Logo;
        await _expertSkillsRepository.UpdateAsync(category, cancellationToken);

        var result = await ListCategories();
        if (result is OkObjectResult okResult)
        {
            ViewBag.CategorySelectList = okResult.Value;
            ViewBag.CategoryEdit = category;
            // Shows the edit page again with the saved values instead of redirecting.
            return View("~/Views/Home/Category/Categories_edit.cshtml");
        }

        return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
    }

    [HttpDelete("home/categories/{id}")]
    public async Task<IActionResult> DeleteCategory(Guid id, CancellationToken cancellationToken)
    {
        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // Unlike the edit lookups, this also finds rows that are already soft-deleted.
        var category = await _expertSkillsRepository.Table.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (category == null)
        {
            return NotFound("دسته‌بندی یافت نشد.");
        }

        // Counts every row pointing at this category, including soft-deleted ones, so any such row
        // blocks the delete.
        var children = await _expertSkillsRepository.Table.Where(c => c.ParentId == category.Id).ToListAsync(cancellationToken);
        if (children.Count > 0)
        {
            // A blocked delete still returns HTTP 200; only the message text tells it apart from
            // success.
            return Ok(new { success = "این دسته بندی دارای تعدادی زیر مجموعه است ، باید ابتدا آنها را حذف کنید" });
        }

        // Soft delete: the row stays in the table, marked deleted and stamped with the local time.
        category.IsDeleted = true;
        category.DeletedAtUtc = iranTime;
        await _expertSkillsRepository.UpdateAsync(category, cancellationToken);

        return Ok(new { success = "دسته‌بندی با موفقیت حذف شد." });
    }

    [HttpPost("home/categories/{id}/photo/delete")]
    public async Task<IActionResult> deletePictureCategory(Guid id, CancellationToken cancellationToken)
    {
        var category = await _expertSkillsRepository.Table.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        if (category == null)
        {
            return NotFound("دسته‌بندی یافت نشد.");
        }

        // Clears the stored name to an empty string; the image file on disk is not removed.
        category.Logo = "";
        await _expertSkillsRepository.UpdateAsync(category, cancellationToken);

        // Sorts newest first, unlike ListCategories, so sibling order on this page is the reverse
        // of the list page.
        var categories = await _expertSkillsRepository.Table.OrderByDescending(i => i.CreatedAtUtc).ToListAsync();

        var categoryTree = BuildCategoryTree(categories);
        var flatCategoryList = FlattenCategoryTree(categoryTree);

        ViewBag.CategorySelectList = flatCategoryList;
        return View("~/Views/Home/Category/Categories.cshtml", flatCategoryList);
    }

    [NonAction]
    public async Task<string> UploadImageAsync(IFormFile file_image)
    {
        var uploadPath = Path.Combine("\\BmsStorage", "Content", "Setting", "Categories");

        if (!Directory.Exists(uploadPath))
        {
            Directory.CreateDirectory(uploadPath);
        }

        // The extension check is case-insensitive because of ToLower. A name with no extension
        // gives an empty string, which is not in the allowed list.
        var fileExtension = Path.GetExtension(file_image.FileName)?.ToLower();
        var allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };

        if (!allowedExtensions.Contains(fileExtension))
        {
            // Throws instead of returning a result, so the create and update actions do not catch
            // a rejected type.
            throw new BadRequestException("نوع فایل مجاز نمی باشد");
        }

        if (file_image.Length > 0)
        {
            // The name combines the UTC second of the upload with a number from
            // RandomGenerator.Generate, keeping the original extension.
            var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{fileExtension}";
            var filePath = Path.Combine(uploadPath, fileName);

            using (var stream = new MemoryStream())
            {
                await file_image.CopyToAsync(stream);
                // The stream is rewound after copying so Image.FromStream reads from the first
                // byte.
                stream.Position = 0;

                using (var imgResult = System.Drawing.Image.FromStream(stream))
                using (var resizedImg = ResizeImage(imgResult, 800, 600))
                {
                    // Always encodes as JPEG, even when the name ends in .png.
                    resizedImg.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }

            // Returns only the file name, not the full path; this is what gets stored in Logo.
            return fileName;
        }

        return "";
    }

    /// <summary>
    /// Scales the image to fit within the given box while keeping its aspect ratio.
    /// </summary>
    private System.Drawing.Image ResizeImage(System.Drawing.Image img, int maxWidth, int maxHeight)
    {
        // An image smaller than the box on both sides is returned unchanged. Because the test is
        // strict, an image exactly 800 wide is still redrawn, with a ratio of 1.
        if (img.Height < maxHeight && img.Width < maxWidth) return img;

        var xRatio = (double)img.Width / maxWidth;
        var yRatio = (double)img.Height / maxHeight;
        // The larger ratio decides the scale, so both sides end up inside the box. For 1600x900,
        // xRatio is 2 and yRatio is 1.5, so the ratio of 2 gives 800x450.
        var ratio = Math.Max(xRatio, yRatio);

        var newWidth = (int)Math.Floor(img.Width / ratio);
        var newHeight = (int)Math.Floor(img.Height / ratio);

        // A new bitmap is made only when scaling is needed; the caller disposes whichever image
        // comes back.
        var newImage = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        using (var gr = System.Drawing.Graphics.FromImage(newImage))
        {
            gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gr.DrawImage(img, new System.Drawing.Rectangle(0, 0, newWidth, newHeight), new System.Drawing.Rectangle(0, 0, img.Width, img.Height), System.Drawing.GraphicsUnit.Pixel);
        }

        return newImage;
    }


    #endregion Method
}
