/*
 * Serves the pages and form posts for managing worker skills, which form a tree through each
 * skill's ParentId. The list, create and edit pages all load every skill, build a nested tree with
 * BuildCategoryTree, flatten it back into depth-first order with FlattenCategoryTree, and pass it
 * to the view through ViewBag.List_skills. Create and update posts read form fields, optionally
 * run the logo through UploadImageAsync, which resizes the image and stores it on disk, and then
 * save through the repository. Delete is a soft delete that is refused while live children exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Presentation.Models.Services;
using Symero.Apart.Presentation.Models.Upload;

namespace Symero.Apart.Presentation.Controllers.Home;

public class SkillController :Controller
{
    /// <summary>
    /// Read from the "SiteSettings" configuration section in the constructor.
    /// </summary>
    private readonly string _baseApiUrl;
    /// <summary>
    /// Resolved once per controller instance and used to timestamp creations and deletions in
    /// Tehran local time.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<WorkerSkill> _workerSkillRepository;

    public SkillController(
        IConfiguration configuration,IRepository<WorkerSkill> workerSkillRepository)
    {
        _workerSkillRepository = workerSkillRepository;
        SiteSettings siteSettings = configuration.GetSection("SiteSettings").Get<SiteSettings>();
        _baseApiUrl = siteSettings.BaseApiUrl;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    [HttpGet("home/services/skills")]
    public async Task<IActionResult> getListSkills(CancellationToken cancellationToken)
    {
        try
        {
            // Loads the whole table into memory so the tree can be built from one snapshot without
            // further queries.
            var categories = _workerSkillRepository.Table.ToList();
            var categoryTree = BuildCategoryTree(categories);
            var flatCategoryList = FlattenCategoryTree(categoryTree);
            ViewBag.List_skills = flatCategoryList;
            return View("~/Views/Home/Skills/List.cshtml");
        }
        catch (Exception e)
        {
            return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
        }
    }
    
    [HttpGet("home/services/skills/create")]
    public async Task<IActionResult> createSkills(CancellationToken cancellationToken)
    {
        try
        {
            var categories = _workerSkillRepository.Table.ToList();
            var categoryTree = BuildCategoryTree(categories);
            var flatCategoryList = FlattenCategoryTree(categoryTree);
            ViewBag.List_skills = flatCategoryList;
            return View("~/Views/Home/Skills/Create.cshtml");
        }
        catch (Exception e)
        {
            return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
        }
    }
    
    [HttpPost("home/services/skills/create")]
    public async Task<IActionResult> saveDataSkills(
        IFormFile skill_file,
        string skill_name,
        string skill_description,
        string skill_code,
        string skill_category,
        string skill_status_services,
        string skill_status_resident,
        CancellationToken cancellationToken)
    {
        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // Validation order matters: a missing name is reported before a missing image, and both
        // return JSON without touching storage.
        if (string.IsNullOrEmpty(skill_name))
        {
            return Json(new { success = false, message = "نام دسته بندی را پر کنید" });
        }

        if (skill_file == null)
        {
            return Json(new { success = false, message = "لطفا تصویر را وارد کنید" });
        }

        // An HTML checkbox posts "on" only when checked and nothing when unchecked, so a null or
        // absent value becomes 0; both flags are stored as the strings "1" or "0".
        var skillStatusServices = skill_status_services == "on" ? 1 : 0;
        var skillStatusResident = skill_status_resident == "on" ? 1 : 0;
        string logoFormUpload = null;
        if (skill_file != null)
        {
            // The file is written to disk before the entity is saved, so an upload failure returns
            // early with the uploader's message and nothing is added.
            var uploadResponse = await UploadImageAsync(skill_file);
            if (!uploadResponse.Success)
            {
                return Json(new { success = false, message = uploadResponse.ErrorMessage });
            }

            logoFormUpload = uploadResponse.FileName;
        }

        Guid? parentId = null;
        // An empty or non-Guid category leaves ParentId null, which makes the new skill a root in
        // the tree.
        if (!string.IsNullOrEmpty(skill_category) && Guid.TryParse(skill_category, out var parsedId))
        {
            parentId = parsedId;
        }

        var skill = new WorkerSkill()
        {
            Id = Guid.NewGuid(),
            Name = skill_name,
            Description = skill_description,
            Code = skill_code,
            CreatedAtUtc = iranTime,
            IsDeleted = false,
            Order = 1,
            ParentId = parentId,
            statusServices = skillStatusServices.ToString(),
            statusResident = skillStatusResident.ToString(),
            Logo = logoFormUpload
        };
        await _workerSkillRepository.AddAsync(skill,cancellationToken);
        return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
    }
    
    [HttpGet("home/services/skills/{id}/edit")]
    public async Task<IActionResult> editSkill(Guid id,CancellationToken cancellationToken)
    {
        var categories = _workerSkillRepository.Table.ToList();
        var categoryTree = BuildCategoryTree(categories);
        var flatCategoryList = FlattenCategoryTree(categoryTree);
        ViewBag.List_skills = flatCategoryList;
        // Read without tracking because the entity is only shown in the form; the POST to the
        // update route reloads it for changes.
        var result =
            await _workerSkillRepository.TableNoTracking.Where(e => e.Id == id).FirstOrDefaultAsync();
        ViewBag.skill = result;
        return View("~/Views/Home/Skills/Edit.cshtml");
    }
    
    [HttpPost("home/services/skills/{id}/update")]
    public async Task<IActionResult> skillUpdate(Guid id,IFormFile skill_file,
        string skill_name,
        string skill_description,
        string skill_code,
        string skill_category,
        string skill_status_services,
        string skill_status_resident,
        CancellationToken cancellationToken)
    {
        // Loaded from the tracked Table so the changed entity can be passed to UpdateAsync.
        var skill = await _workerSkillRepository.Table.Where(e => e.Id == id).FirstOrDefaultAsync();
        if (skill == null)
        {
            return Json(new { success = false, message = "این مهارت یافت نشد" });
        }

        Guid? parentId = null;
        // As on create, a blank category clears the parent and moves the skill to the root level.
        if (!string.IsNullOrEmpty(skill_category) && Guid.TryParse(skill_category, out var parsedId))
        {
            parentId = parsedId;
        }

        skill.Name = skill_name;
        skill.Description = skill_description;
        skill.Code = skill_code;
        skill.ParentId = parentId;
        var skillStatusServices = skill_status_services == "on" ? 1 : 0;
        var skillStatusResident = skill_status_resident == "on" ? 1 : 0;
        string logoFormUpload = null;
        if (skill_file != null)
        {
            var uploadResponse = await UploadImageAsync(skill_file);
            if (!uploadResponse.Success)
            {
                return Json(new { success = false, message = uploadResponse.ErrorMessage });
            }

            logoFormUpload = uploadResponse.FileName;
        }

        // With no new file, logoFormUpload stays null and the existing Logo is kept; the status
        // flags, by contrast, are always overwritten from the form.
        skill.Logo = logoFormUpload ?? skill.Logo;
        skill.statusServices = skillStatusServices.ToString();
        skill.statusResident = skillStatusResident.ToString();
        
        await _workerSkillRepository.UpdateAsync(skill, cancellationToken);
        return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
    }

    [HttpPost("home/services/skills/{id}/delete")]
    public async Task<IActionResult> deleteCategory(Guid id, CancellationToken cancellationToken)
    {
        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // Only a live skill can be deleted; one already marked IsDeleted is reported as not found.
        WorkerSkill skill =
            await _workerSkillRepository.Table.Where(p => p.Id == id && p.IsDeleted == false)
                .FirstOrDefaultAsync(cancellationToken);

        if (skill == null)
        {
            return Json(new { success = false, message = "این مهارت یافت نشد" });
        }

        // Only non-deleted children block deletion, so a parent whose children were all
        // soft-deleted can itself be deleted.
        var childCategories = await _workerSkillRepository.Table
            .Where(c => c.ParentId == skill.Id && c.IsDeleted == false).ToListAsync(cancellationToken);
        if (childCategories.Count > 0)
        {
            return Json(new { success = false, message = "این دسته بندی دارای تعدادی زیر مجموعه است ، باید ابتدا آنها را حذف کنید" });
        }
        
        // Soft delete: the row stays in the table with IsDeleted set and DeletedAtUtc stamped.
        skill.IsDeleted = true;
        skill.DeletedAtUtc = iranTime;
        await _workerSkillRepository.UpdateAsync(skill, cancellationToken);
        return Json(new { success = true, message = "عملیات حذف با موفقیت انجام شد!" });
    }

    private List<ServiceCategoryDto> BuildCategoryTree(IEnumerable<WorkerSkill> skills, int level = 0)
    {
        // Groups skills by ParentId; skills with a null ParentId fall under the null key and
        // become the roots.
        var lookup = skills.ToLookup(c => c.ParentId);

        // Recursively builds one level: takes the children of parentId, sorts them by Order, and
        // for each creates a DTO whose Children are built one level deeper with this skill's name
        // passed down as ParentName. A skill whose ParentId names an id not in the list is never
        // reached from the roots.
        List<ServiceCategoryDto> Build(Guid? parentId, int currentLevel, string parentName)
        {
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
                    Children = Build(category.Id, currentLevel + 1, category.Name),
                    ParentName = parentName,
                    Logo = category.Logo,
                    CreatedAtUtc = category.CreatedAtUtc
                }).ToList() ?? new List<ServiceCategoryDto>();
        }

        // Starts from the null key, so the returned list holds only root skills, each at the given
        // level (0 by default).
        return Build(null, level, null);
    }

    [NonAction]
    public List<ServiceCategoryDto> FlattenCategoryTree(List<ServiceCategoryDto> categoryTree)
    {
        List<ServiceCategoryDto> flatList = new List<ServiceCategoryDto>();

        // Pre-order traversal: each node is added before its children, so every parent immediately
        // precedes its whole subtree. For roots A, B where A has child A1, the result is A, A1, B,
        // and the Level on each DTO can drive indentation.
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

    [NonAction]
    public async Task<UploadResponse> UploadImageAsync(IFormFile file_image)
    {
        // The folder is relative to the root of the current drive and is created on first upload
        // if missing.
        var uploadsFolder = Path.Combine("\\BmsStorage", "Content", "Setting", "Categories");
        if (!Directory.Exists(uploadsFolder))
        {
            Directory.CreateDirectory(uploadsFolder);
        }
        // The extension is lower-cased so ".PNG" passes; a file with no extension matches nothing
        // and is rejected.
        var extension = Path.GetExtension(file_image.FileName)?.ToLower();
        var allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };
        if (!allowedExtensions.Contains(extension))
        {
            return new UploadResponse
            {
                Success = false,
                ErrorMessage = "(png,jpg,jpeg)نوع تصویر ارسالی مجاز نمی باشد"
            };
        }
        // The extension check runs first, so an empty file with a valid extension reaches this
        // branch and gets the invalid-file message.
        if (file_image.Length > 0)
        {
            var date = DateTime.UtcNow;
            // Name is the UTC timestamp plus a random number requested between 1000000 and
            // 9999999, for example "20240101-120000-4821937.png"; only this name, not the folder,
            // is returned and stored in Logo.
            var fileName = $"{date:yyyyMMdd-HHmmss}-{Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}{extension}";
            var filePath = Path.Combine(uploadsFolder, fileName);

            // The upload is copied into memory and rewound to position 0 so Image.FromStream reads
            // from the start of a seekable stream.
            using (var stream = new MemoryStream())
            {
                await file_image.CopyToAsync(stream);
                stream.Position = 0;

                using (var image = System.Drawing.Image.FromStream(stream))
                {
                    using (var resizedImage = ResizeImage(image, 800, 600))
                    {
                        // The bytes are always encoded as JPEG at this path, while the file name
                        // keeps the uploaded extension.
                        resizedImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }
            }

            return new UploadResponse
            {
                Success = true,
                FileName = fileName,
            };
        }
        else
        {
            return new UploadResponse
            {
                Success = false,
                ErrorMessage = "فایل نامعتبر است"
            };
        }
    }

    private Image ResizeImage(Image img, int maxWidth, int maxHeight)
    {
        // The original is returned untouched only when it is smaller than the limit in both
        // dimensions; being at or over either limit leads to scaling.
        if (img.Height < maxHeight && img.Width < maxWidth) return img;
        Double xRatio = (double)img.Width / maxWidth;
        Double yRatio = (double)img.Height / maxHeight;
        // Dividing both sides by the larger ratio keeps the aspect ratio and fits the 800x600 box.
        // For a 1600x900 image, xRatio is 2 and yRatio is 1.5, so ratio is 2 and the result is
        // 800x450.
        Double ratio = Math.Max(xRatio, yRatio);
        int width = (int)Math.Floor(img.Width / ratio);
        int height = (int)Math.Floor(img.Height / ratio);
        // A new 24-bit RGB bitmap has no alpha channel, so transparent areas of a PNG are drawn
        // onto a background with no transparency.
        var newBitMap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(newBitMap))
        {
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(img, new Rectangle(0, 0, width, height),
                new Rectangle(0, 0, img.Width, img.Height),
                GraphicsUnit.Pixel);
        }

        return newBitMap;
    }
}
