/*
 * Serves admin pages that manage questions attached to worker skills. The skill hierarchy is read
 * from the WorkerSkill repository, built into a nested tree and flattened into a depth-first list
 * for select boxes. Questions are ServiceCategories rows, linked to a skill by ExpertSkillId and
 * to a parent question by ParentId. Create, update and delete actions answer with JSON holding a
 * success flag and a message, and deletion is soft. Uploaded images go through UploadImageAsync,
 * which checks the extension, shrinks the picture to fit 800 by 600 and writes it into a folder
 * named after the skill.
 */
using System.Drawing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Enums;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Presentation.Models;
using Symero.Apart.Presentation.Models.Kyc;
using Symero.Apart.Presentation.Models.Services;
using Symero.Apart.Presentation.Models.Upload;
using Symero.Apart.Services;
using Symero.Apart.Utilities.Utilities;

namespace Symero.Apart.Presentation.Controllers.Home;

public class QuestionController : Controller
{
    /// <summary>
    /// Resolved once per controller instance; every create, update and delete converts the current
    /// UTC time into this zone before storing it.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<WorkerSkill> _workerSkillRepository;
    private readonly IRepository<ServiceCategories> _serviceCategoriesRepository;

    /// <summary>
    /// Only the two repositories are injected. The time zone is looked up here, so if the host
    /// cannot resolve the id, FindSystemTimeZoneById throws and the controller is never
    /// constructed.
    /// </summary>
    public QuestionController(IRepository<WorkerSkill> workerSkillRepository, IRepository<ServiceCategories> serviceCategoriesRepository)
    {
        _workerSkillRepository = workerSkillRepository;
        _serviceCategoriesRepository = serviceCategoriesRepository;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");

    }


    /// <summary>
    /// NonAction keeps MVC from routing to this public helper; createQuestionsAsync calls it
    /// directly and unwraps the OkObjectResult.
    /// </summary>
    [NonAction]
    public async Task<IActionResult> ListCategories()
    {
        // Ordering by CreatedAtUtc matters because the lookup keeps source order, so siblings in
        // the tree and the flat list appear oldest first.
        var allCategories = await _workerSkillRepository.Table.OrderBy(i => i.CreatedAtUtc).ToListAsync();
        var categoryTree = BuildCategoryTree(allCategories);
        var flatCategories = FlattenCategoryTree(categoryTree);
        return Ok(flatCategories);
    }


    [NonAction]
    public List<ServiceCategoryDto> BuildCategoryTree(IEnumerable<WorkerSkill> skills, int level = 0)
    {
        // Groups skills by ParentId, with null as the key for roots. A skill whose parent is
        // absent from the input is never reached from a root, so it is left out of the result.
        var lookup = skills.ToLookup(c => c.ParentId);

        // Recursive local function: each call picks the children of parentId and builds their
        // subtrees one level deeper. For example, root A gets Level 0 and ParentName null, and its
        // child B gets Level 1 and ParentName "A".
        List<ServiceCategoryDto> BuildTree(Guid? parentId, int currentLevel, string? parentName)
        {
            return lookup[parentId]?.Select(category => new ServiceCategoryDto
            {
                Id = category.Id,
                Name = category.Name,
                Code = category.Code,
                Description = category.Description,
                ParentListId = category.ParentId,
                Level = currentLevel,
                ParentName = parentName,
                Logo = category.Logo,
                Children = BuildTree(category.Id, currentLevel + 1, category.Name)
            }).ToList() ?? new List<ServiceCategoryDto>();
        }

        // Starting from the null key makes the top level the skills with no parent; level only
        // offsets the Level numbers.
        return BuildTree(null, level, null);
    }

    [NonAction]
    public List<ServiceCategoryDto> FlattenCategoryTree(List<ServiceCategoryDto> categoryTree)
    {
        var flatList = new List<ServiceCategoryDto>();

        // Pre-order depth-first walk: each node is added before its children, so a parent always
        // comes directly before its whole subtree. For example, A(B(C), D) flattens to A, B, C, D.
        foreach (var category in categoryTree)
        {
            Traverse(category);
        }

        void Traverse(ServiceCategoryDto category)
        {
            flatList.Add(category);
            // Children is never null here, because the tree builder always fills it, even with an
            // empty list for leaves.
            foreach (var child in category.Children)
            {
                Traverse(child);
            }
        }

        return flatList;
    }


    [HttpGet("home/services/questions")]
    public async Task<IActionResult> getListQuestions()
    {

        // Inner join on ExpertSkillId, so a question whose skill row is missing is dropped.
        // Deleted questions are filtered out, but the skill's own deleted flag is not checked.
        var categoriesQuery = from s in _serviceCategoriesRepository.TableNoTracking
                              join e in _workerSkillRepository.TableNoTracking
                              on s.ExpertSkillId equals e.Id
                              where s.IsDeleted == false
                              select new
                              {
                                  s.ExpertSkillId,
                                  e.Name,
                                  s.ParentId
                              };

        // AsEnumerable switches to in-memory LINQ, so the grouping and counting run in the process
        // after the joined rows are fetched. For example, a skill with one root question and two
        // children gives TotalCount 3 and ParentNullCount 1.
        var question_list = categoriesQuery
            .AsEnumerable()
            .GroupBy(s => new { s.ExpertSkillId, s.Name })
            .Select(g => new ServiceCategoriesQuestions
            {
                SkillId = g.Key.ExpertSkillId,
                SkillName = g.Key.Name,
                TotalCount = g.Count(),
                ParentNullCount = g.Count(s => s.ParentId == null)
            }).ToList();

        ViewBag.question_list = question_list;
        return View("~/Views/Home/Question/Questions.cshtml");
    }


    /// <summary>
    /// Renders the create form with the flattened skill list that ListCategories returns as the
    /// select options.
    /// </summary>
    [HttpGet("home/services/questions/create")]
    public async Task<IActionResult> createQuestionsAsync()
    {
        var result = await ListCategories();

        if (result is OkObjectResult okResult)
        {
            ViewBag.CategorySelectList = okResult.Value;
            return View("~/Views/Home/Question/CreateQuestion.cshtml");
        }
        else
            return StatusCode(500, "خطا در دریافت لیست دسته‌بندی‌ها");
    }

    [HttpPost("home/services/questions/create")]
    public async Task<IActionResult> createQuestionsPostAsync(
        IFormFile question_file,
        string question_skillId,
        string question_name,
        string question_description,
        string question_option,
        decimal question_price,
        string question_name_short,
        CancellationToken cancellationToken)
    {

        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        // Both the full title and the short title are required here; the answer is a JSON failure,
        // not an HTTP error status.
        if (string.IsNullOrEmpty(question_name) || string.IsNullOrEmpty(question_name_short))
        {
            return Json(new { success = false, message = "عنوان سوال و عنوان کوتاه شده را پر کنید" });
        }

        // question_skillId must be a Guid string, since Guid.Parse throws on any other format.
        // Only one active question set can be started per skill this way, so any non-deleted row
        // for the skill rejects the request.
        var count = await _serviceCategoriesRepository.TableNoTracking
       .Where(p => p.ExpertSkillId == Guid.Parse(question_skillId))
       .Where(p => p.IsDeleted == false)
       .CountAsync();

        if (count > 0)
        {
            return Json(new { success = false, message = "این دسته بندی و سوال قبلا ثبت شده است ، لطفا بر روی خود دسته بندی کلیک کنید" });

        }

        // The skill must be a child in the hierarchy: a root skill (ParentId null) or an unknown
        // id gives null and is refused.
        var skill = await _workerSkillRepository.TableNoTracking
    .Where(p => p.Id == Guid.Parse(question_skillId) && p.ParentId != null)
    .FirstOrDefaultAsync();

        if (skill == null)
        {
            return Json(new { success = false, message = "دسته بندی اصلی را نمی توانید انتخاب کنید" });
        }


        string? fileName = null;
        // The image is optional. An upload failure returns before anything is saved, so no row is
        // created when the image is rejected.
        if (question_file is not null)
        {
            var uploadRes =
                await UploadImageAsync(question_file, question_skillId);
            if (!uploadRes.Success)
            {
                return Json(new { success = false, message = uploadRes.ErrorMessage });
            }


            fileName = uploadRes.FileName;

        }

        // The first question of a skill is saved as a root (no ParentId) with Pages "1" and
        // IsActive "1" as strings. The time written to CreatedAtUtc is the Tehran local time
        // computed above.
        var category = new ServiceCategories
        {
            Id = Guid.NewGuid(),
            ExpertSkillId = Guid.Parse(question_skillId),
            Name = question_name,
            DetailTitle = question_name_short,
            Description = question_description,
            CreatedAtUtc = iranTime,
            IsDeleted = false,
            Pages = "1",
            Option = question_option,
            IsActive = "1",
            Image = fileName

        };

        await _serviceCategoriesRepository.AddAsync(category, cancellationToken);

        return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
    }

    /// <summary>
    /// Builds the add page for one skill: the full skill tree for the skill selector, every active
    /// question of the skill flattened depth-first, and separately the root questions only.
    /// </summary>
    [HttpGet("home/services/questions/{id}/add")]
    public async Task<IActionResult> showQuestionAndAnswer(Guid id, CancellationToken cancellationToken)
    {
        // The query is tracked, but nothing is changed. A missing or soft-deleted skill gives 404
        // before any other query runs.
        var category = await _workerSkillRepository.Table
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted, cancellationToken);

        if (category == null)
            return NotFound("دسته‌بندی یافت نشد.");

        var allCategories = await _workerSkillRepository.Table.OrderBy(i => i.CreatedAtUtc).ToListAsync();
        var categoryTree = BuildCategoryTree(allCategories);
        var flatCategories = FlattenCategoryTree(categoryTree);


        ViewBag.CategorySelectList = flatCategories;
        ViewBag.CategoryEdit = category;

        // Pages is a string, so this ordering is lexical: "10" sorts before "2".
        var questions = await _serviceCategoriesRepository.Table
            .Where(p => p.ExpertSkillId == id)
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.Pages)
            .ToListAsync();

        // The flattened list gives each question its Level and ParentName, so the view can show
        // the question and answer hierarchy in one list.
        var questionTree = BuildServiceCategoryQuestionTree(questions);
        var flatQuestions = FlattenServiceCategoryQuestionTree(questionTree);

        ViewBag.ServiceCategorySelectList = flatQuestions;

        var rootQuestions = await _serviceCategoriesRepository.TableNoTracking
           .Where(p => p.ExpertSkillId == id)
           .Where(p => !p.IsDeleted)
           .Where(p => p.ParentId == null)
           .OrderBy(p => p.Pages)
           .ToListAsync();


        ViewBag.ServiceCategoryListQuestion = rootQuestions;

        return View("~/Views/Home/Question/QuestionAndAnswerAdd.cshtml");

    }


    [HttpPost("home/services/questions/{id}/create")]
    public async Task<IActionResult> addsubCategoryQuestionAndAnswer(
    Guid id,
    IFormFile question_file,
    Guid question_skillId,
    string? question_parentId,
    string question_name,
    string question_name_short,
    string question_description,
    string question_option,
    string? question_page,
    int question_price_select,
    decimal question_price,
    CancellationToken cancellationToken
    )
    {
        int price_select = -1;
        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        if (string.IsNullOrEmpty(question_name) && string.IsNullOrEmpty(question_name_short))
        {
            return Json(new { success = false, message = "وارد کردن عنوان ضروری است" });
        }

        string? fileName = null;
        if (question_file is not null)
        {
            var uploadRes =
                await UploadImageAsync(question_file, id.ToString());
            if (!uploadRes.Success)
            {
                return Json(new { success = false, message = uploadRes.ErrorMessage });
            }


            fileName = uploadRes.FileName;

        }
        decimal? price = null;

        // price_select is -1, so a selector value of -1 stores a Price of -1; any other selector
        // value stores the submitted question_price.
        if (question_price_select == -1)
            price = price_select;
        else
            price = question_price;


        string? parentId = question_parentId;
        string? page = null;
        string? option = null;
        // The literal "question" in question_parentId marks a new root question, which is the only
        // case that keeps page and option. Any other non-empty value must be the Guid of a parent
        // row, and page and option stay null for that child.
        if (question_parentId == "question")
        {
            parentId = null;
            page = question_page;
            option = question_option;
        }


        // Rows are tied to the skill from the route id, not to question_skillId. An empty or null
        // parentId also produces a root row, but with null Pages and Option.
        var category = new ServiceCategories
        {
            Id = Guid.NewGuid(),
            ExpertSkillId = id,
            ParentId = !string.IsNullOrEmpty(parentId) ? Guid.Parse(parentId) : null,
            Name = question_name,
            DetailTitle = question_name_short,
            Description = question_description,
            CreatedAtUtc = iranTime,
            IsDeleted = false,
            IsActive = "1",
            Pages = page,
            Option = option,
            Image = fileName,
            Price = price
        };

        await _serviceCategoriesRepository.AddAsync(category, cancellationToken);

        return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
    }

    [HttpGet("home/services/questions/{id}/edit")]
    public async Task<IActionResult> editSubCategoryQuestionAndAnswer(Guid id, CancellationToken cancellationToken)
    {


        // FirstOrDefaultAsync leaves the ViewBag entry null when the id is unknown or
        // soft-deleted; the view receives it as is.
        ViewBag.serviceCategory = await _serviceCategoriesRepository.Table
            .Where(p => p.Id == id)
            .Where(p => !p.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        return View("~/Views/Home/Question/QuestionAndAnswerEdit.cshtml");
    }


    [HttpPost("home/services/questions/{id}/update")]
    public async Task<IActionResult> updateSubCategoryQuestionAndAnswer(
        IFormFile question_file,
        Guid id,
        string question_name,
        string question_description,
        string question_page,
        string question_option,
        int question_price_select,
        decimal question_price,
        CancellationToken cancellationToken)
    {
        int price_unknown = -2;
        int price_select = -1;

        var serviceCategory = await _serviceCategoriesRepository.Table
           .Where(p => p.Id == id)
           .Where(p => !p.IsDeleted)
           .FirstOrDefaultAsync(cancellationToken);


        // The row is loaded tracked and changed in place before UpdateAsync persists it.
        serviceCategory.Name = question_name;
        serviceCategory.Description = question_description;
        // Pages and Option change only when a page value is posted. A null page leaves both as
        // they were, which keeps child rows without page data.
        if (question_page != null)
        {
            serviceCategory.Pages = question_page;
            serviceCategory.Option = question_option;
        }

        // The image is stored in the skill's folder. When no file is sent, fileName stays null and
        // the coalesce below keeps the existing image.
        string? fileName = null;
        if (question_file is not null)
        {
            var uploadRes =
                await UploadImageAsync(question_file, serviceCategory.ExpertSkillId.ToString());
            if (!uploadRes.Success)
            {
                return Json(new { success = false, message = uploadRes.ErrorMessage });
            }


            fileName = uploadRes.FileName;

        }

        decimal? price = null;

        // The selector value -2 stores -2, -1 stores -1, and any other value stores the posted
        // price. For example, a selector of 0 with a price of 150000 stores 150000.
        if (question_price_select == -2)
            price = price_unknown;
        else if (question_price_select == -1)
            price = price_select;
        else
            price = question_price;

        serviceCategory.Image = fileName ?? serviceCategory.Image;
        serviceCategory.Price = price;
        await _serviceCategoriesRepository.UpdateAsync(serviceCategory, cancellationToken);

        return Json(new { success = true, message = "ویرایش با موفقیت انجام شد!" });

    }
    [HttpPost("home/services/questions/{id}/delete")]
    public async Task<IActionResult> deleteSubCategoryQuestionAndAnswer(
    Guid id,
    CancellationToken cancellationToken)
    {


        var utcNow = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _iranTimeZone);

        var serviceCategory = await _serviceCategoriesRepository.Table.Where(p => p.Id == id && p.IsDeleted == false).FirstOrDefaultAsync(cancellationToken);

        // Only root questions are checked for children. A root with at least one non-deleted child
        // is refused, so the children must be deleted first; a child row is deleted at once.
        if (serviceCategory.ParentId == null)
        {
            var categories = await _serviceCategoriesRepository.Table.Where(c => c.ParentId == serviceCategory.Id && c.IsDeleted == false).ToListAsync(cancellationToken);

            if (categories.Count > 0)
                return Json(new { success = false, message = "این سوال دارای تعدادی زیر مجموعه است ، باید ابتدا آنها را حذف کنید" });
        }
        // Soft delete: the row stays in the table, and every reader in this controller filters on
        // IsDeleted, so it disappears from all pages.
        serviceCategory.IsDeleted = true;
        serviceCategory.DeletedAtUtc = iranTime;

        await _serviceCategoriesRepository.UpdateAsync(serviceCategory, cancellationToken);

        return Json(new { success = true, message = "عملیات حذف با موفقیت انجام شد!" });
    }

    /// <summary>
    /// Same recursive lookup approach as BuildCategoryTree, applied to questions. Siblings follow
    /// the input order, which showQuestionAndAnswer sorts by Pages.
    /// </summary>
    [NonAction]
    public List<ServiceCategoryQuestionDto> BuildServiceCategoryQuestionTree(IEnumerable<ServiceCategories> serviceCategories, int level = 0)
    {
        var lookup = serviceCategories.ToLookup(c => c.ParentId);

        List<ServiceCategoryQuestionDto> BuildTree(Guid? parentId, int currentLevel, string? parentName)
        {
            return lookup[parentId]?.Select(category => new ServiceCategoryQuestionDto
            {
                Id = category.Id,
                Name = category.Name,
                Description = category.Description,
                ParentListId = category.ParentId,
                Level = currentLevel,
                ParentName = parentName,
                Image = category.Image,
                Page = category.Pages,
                Option = category.Option,
                Price = category.Price,
                Children = BuildTree(category.Id, currentLevel + 1, category.Name)
            }).ToList() ?? new List<ServiceCategoryQuestionDto>();
        }

        return BuildTree(null, level, null);
    }

    [NonAction]
    public List<ServiceCategoryQuestionDto> FlattenServiceCategoryQuestionTree(List<ServiceCategoryQuestionDto> categoryTree)
    {
        var flatList = new List<ServiceCategoryQuestionDto>();

        foreach (var category in categoryTree)
        {
            Traverse(category);
        }

        void Traverse(ServiceCategoryQuestionDto category)
        {
            flatList.Add(category);
            foreach (var child in category.Children)
            {
                Traverse(child);
            }
        }

        return flatList;
    }

    [NonAction]
    public async Task<UploadResponse> UploadImageAsync(
   IFormFile file_image,
   string directory
)
    {
        // The folder is rooted at the current drive, not under the application directory.
        // directory is appended as the last segment, and missing folders are created on demand.
        const string dir = @"\BmsStorage";
        var path = Path.Combine(dir, "Content", "Setting", "Questions", directory);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }


        // Lowercasing lets ".PNG" or ".JpG" pass the check below. A name without an extension
        // gives an empty string, which is not in the list, so it is rejected.
        var fileExtension = Path.GetExtension(file_image.FileName)?.ToLower();

        var allowedExtension = new List<string>
             {
                ".jpeg",
                ".jpg",
                ".png"
             };


        if (!allowedExtension.Contains(fileExtension))
            return new UploadResponse
            {
                Success = false,
                ErrorMessage = "(png,jpg,jpeg)نوع تصویر ارسالی مجاز نمی باشد"
            };

        // A zero-length upload skips saving and falls through to the failure response at the end.
        if (file_image.Length > 0)
        {
            // The name combines the UTC timestamp in yyyyMMdd-HHmmss form, a number from
            // RandomGenerator.Generate(1000000, 9999999) and the original extension, so two
            // uploads in the same second differ only by the random part.
            var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{fileExtension}";
            var filePath = Path.Combine(path, fileName);

            using (var stream = new MemoryStream())
            {
                await file_image.CopyToAsync(stream);
                // The buffer is rewound after copying, because Image.FromStream reads from the
                // current position.
                stream.Position = 0;

                using (var tempImage = System.Drawing.Image.FromStream(stream))
                {
                    using (var resizedImage = ResizeImage(tempImage, 800, 600))
                    {
                        // The output is always encoded as JPEG, whatever format was uploaded.
                        resizedImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }
            }

            return new UploadResponse
            {
                Success = true,
                FileName = fileName
            };
        }


        return new UploadResponse
        {
            Success = false,
            ErrorMessage = "فایل نامعتبر است"
        };
    }

    private System.Drawing.Image ResizeImage(System.Drawing.Image img, int maxWidth, int maxHeight)
    {
        // check if resize is necessary
        if (img.Height < maxHeight && img.Width < maxWidth) return img;

        // The larger of the two ratios makes both sides fit while keeping the aspect ratio. For
        // example, 1600x900 gives ratioX 2 and ratioY 1.5, so ratio 2 and a result of 800x450;
        // 1000x1200 gives ratio 2 and a result of 500x600.
        var ratioX = (double)img.Width / maxWidth;
        var ratioY = (double)img.Height / maxHeight;
        var ratio = Math.Max(ratioX, ratioY);
        var newWidth = (int)Math.Floor(img.Width / ratio);
        var newHeight = (int)Math.Floor(img.Height / ratio);

        // The new bitmap has no alpha channel (24bpp RGB), so transparent pixels of a PNG are
        // drawn onto this opaque surface.
        var newImage = new Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        using (var g = Graphics.FromImage(newImage))
        {
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            // The whole source rectangle is scaled into the new size in one bicubic draw, and the
            // caller owns and disposes the returned bitmap.
            g.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
        }
        return newImage;
    }

}
