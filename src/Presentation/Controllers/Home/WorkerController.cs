/*
 * Manages worker registrations for the home services area: listing workers, showing create, show
 * and edit pages, saving new workers and their skills, changing a worker's status and updating a
 * worker's details. Every page action loads its data through the injected repositories and hands
 * it to a fixed Razor view through ViewBag. The POST actions answer with a JSON MessageModel that
 * holds a success flag and a message. Uploaded document images go through UploadImageAsync, which
 * checks the extension, shrinks the image with ResizeImage and writes it to disk as JPEG. The
 * skill picker gets its data from BuildCategoryTree and FlattenCategoryTree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Presentation.Models.Services;
using Symero.Apart.Presentation.Models.Upload;
using Symero.Apart.Presentation.Models.Worker;
using Symero.Apart.Utilities.Utilities;

namespace Symero.Apart.Presentation.Controllers.Home;

/// <summary>
/// MVC controller whose routes are set by attributes on each action, so routing does not depend on
/// the controller or action names.
/// </summary>
public class WorkerController : Controller
{
    #region ctor

    /// <summary>
    /// Repositories injected through the constructor; each action queries them through
    /// TableNoTracking or Table and saves through AddAsync or UpdateAsync.
    /// </summary>
    private readonly IRepository<Workers> _workerRepository;
    private readonly IRepository<Entities.User> _userRepository;
    private readonly IRepository<Entities.Province> _provinceRepository;
    private readonly IRepository<WorkerSkill> _workerSkillRepository;
    private readonly IRepository<WorkerExpertise> _workerExpertiseRepository;
    public WorkerController(
        IRepository<Workers> workerRepository,
        IRepository<Entities.Province> provinceRepository,
        IRepository<Entities.User> userRepository,
        IRepository<WorkerSkill> workerSkillRepository,
         IRepository<WorkerExpertise> workerExpertiseRepository)
    {
        _workerRepository = workerRepository;
        _userRepository = userRepository;
        _provinceRepository = provinceRepository;
        _workerSkillRepository = workerSkillRepository;
        _workerExpertiseRepository = workerExpertiseRepository;
    }

    #endregion
    #region Actions

    /// <summary>
    /// Lists every worker, newest CreatedAtUtc first, projected to WorkerRequestList with the first
    /// and last names joined by a single space.
    /// </summary>
    [HttpGet("home/services/workers")]
    public async Task<IActionResult> get_list_workers()
    {
        var list_workers = await _workerRepository.TableNoTracking.Include(i => i.Province)
            .Include(c => c.City).OrderByDescending(o => o.CreatedAtUtc).Select(e => new WorkerRequestList()
            {
                Id = e.Id,
                FullName = e.FirstName + " " + e.LastName,
                FatherName = e.FatherName,
                Province = e.Province!.Name,
                City = e.City!.Name,
                Status = e.Status,
                CreatedAtUtc = e.CreatedAtUtc
            }).ToListAsync();

        ViewBag.list_workers = list_workers;

        return View("~/Views/Home/Workers/List.cshtml");
    }


    /// <summary>
    /// Builds the create form: users with both names set (for picking the account), all provinces,
    /// and the skill list turned into a tree and then flattened.
    /// </summary>
    [HttpGet("home/services/workers/create")]
    public async Task<IActionResult> createNewEorkers()
    {
        var list_users = await _userRepository.TableNoTracking.Where(p => p.FirstName != null).Where(p => p.LastName != null).Select(e => new UserWorkerForCreateRequestList()
        {
            FullName = e.FirstName + " " + e.LastName,
            UserId = e.Id
        }).ToListAsync();

        var list_provinces = await _provinceRepository.TableNoTracking.ToListAsync();

        // Ordering by Code first matters. ToLookup keeps the source order inside each parent
        // group, and the later OrderBy on Order is stable, so skills with equal Order stay in Code
        // order.
        var skills = _workerSkillRepository.Table.OrderBy(e => e.Code).ToList();
        var skillTree = BuildCategoryTree(skills);
        // The flattened list leaves out top-level skills (those with a null ParentId), so the view
        // only gets skills that sit under a parent.
        var flatSkills = FlattenCategoryTree(skillTree);
        ViewBag.List_skills = flatSkills;
        ViewBag.List_User = list_users;
        ViewBag.List_Province = list_provinces;

        return View("~/Views/Home/Workers/Create.cshtml");
    }

    /// <summary>
    /// Registers a worker in a fixed order: reject a duplicate user, require all eight images and
    /// the skills string, upload each image, copy the user's names, insert the worker, then insert
    /// one expertise row per selected skill.
    /// </summary>
    [HttpPost("home/services/workers/create")]
    public async Task<IActionResult> saveNewWorkers(
        string worker_skills,
        int worker_userId,
        string worker_fathername,
        DateTime worker_date_birth,
        int worker_marriage,
        int worker_gender,
        string? worker_address,
        Guid worker_residence_province_id,
        Guid worker_residence_city_id,
        Guid worker_birth_province_id,
        Guid worker_birth_city_id,
        IFormFile worker_image_personal,
        IFormFile worker_image_card_meli,
        IFormFile worker_image_shenasname,
        IFormFile worker_image_mahal_sokonat,
        IFormFile worker_image_ghabz_ab,
        IFormFile worker_image_kasbkar,
        IFormFile worker_image_sana,
        IFormFile worker_image_emza,
        CancellationToken cancellationToken)
    {
        // A user can be registered as a worker only once. An existing row for the same UserId
        // stops the request before any file is written.
        var existingWorker = await _workerRepository.TableNoTracking.Where(p => p.UserId == worker_userId).FirstOrDefaultAsync();

        if (existingWorker != null)
        {
            return Json(new MessageModel<bool, string>(false, "این متخصص قبلا ثبت نام کرده است"));
        }

        // All eight images are required here, unlike workerDetailUpdate, where each image is
        // optional.
        if (worker_image_personal == null
            || worker_image_card_meli == null
            || worker_image_shenasname == null
            || worker_image_mahal_sokonat == null
            || worker_image_ghabz_ab == null
            || worker_image_kasbkar == null
            || worker_image_sana == null
            || worker_image_emza == null)
        {
            return Json(new MessageModel<bool, string>(false, "لطفا  تصاویر را به طور کامل وارد کنید"));
        }

        if (worker_skills == null)
        {
            return Json(new MessageModel<bool, string>(false, "یک یا چند مهارت را وارد کنید"));
        }


        // The images are uploaded one after another, and the first failure returns that upload's
        // error message. Later images are then not processed and no worker row is created.
        var worker_image_personal_upload = await UploadImageAsync(worker_image_personal, worker_userId);
        if (!worker_image_personal_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_personal_upload.ErrorMessage));
        }
        // FileName is the relative "userId/fileName" string that UploadImageAsync builds. It is
        // stored as the image URL field.
        var image_worker_image_personal = worker_image_personal_upload.FileName;

        var worker_image_card_meli_upload = await UploadImageAsync(worker_image_card_meli, worker_userId);
        if (!worker_image_card_meli_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_card_meli_upload.ErrorMessage));
        }
        var image_worker_image_card_meli = worker_image_card_meli_upload.FileName;

        var worker_image_shenasname_upload = await UploadImageAsync(worker_image_shenasname, worker_userId);
        if (!worker_image_shenasname_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_shenasname_upload.ErrorMessage));
        }
        var image_worker_image_shenasname = worker_image_shenasname_upload.FileName;


        var worker_image_mahal_sokonat_upload = await UploadImageAsync(worker_image_mahal_sokonat, worker_userId);
        if (!worker_image_mahal_sokonat_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_mahal_sokonat_upload.ErrorMessage));
        }
        var image_worker_image_mahal_sokonat = worker_image_mahal_sokonat_upload.FileName;


        var worker_image_ghabz_ab_upload = await UploadImageAsync(worker_image_ghabz_ab, worker_userId);
        if (!worker_image_ghabz_ab_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_ghabz_ab_upload.ErrorMessage));
        }
        var image_worker_image_ghabz_ab = worker_image_ghabz_ab_upload.FileName;


        var worker_image_kasbkar_upload = await UploadImageAsync(worker_image_kasbkar, worker_userId);
        if (!worker_image_kasbkar_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_kasbkar_upload.ErrorMessage));
        }
        var image_worker_image_kasbkar = worker_image_kasbkar_upload.FileName;


        var worker_image_sana_upload = await UploadImageAsync(worker_image_sana, worker_userId);
        if (!worker_image_sana_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_sana_upload.ErrorMessage));
        }
        var image_worker_image_sana = worker_image_sana_upload.FileName;


        var worker_image_emza_upload = await UploadImageAsync(worker_image_emza, worker_userId);
        if (!worker_image_emza_upload.Success)
        {
            return Json(new MessageModel<bool, string>(false, worker_image_emza_upload.ErrorMessage));
        }
        var image_worker_image_emza = worker_image_emza_upload.FileName;


        // The user is read only to copy FirstName and LastName onto the worker. These are copied
        // values, so later changes to the user are not reflected on the worker.
        var user = await _userRepository.TableNoTracking.Where(p => p.Id == worker_userId).FirstOrDefaultAsync();


        // Status is not set here, so the new worker keeps whatever default the Workers entity
        // gives it.
        var worker = new Workers
        {
            UserId = worker_userId,
            CityId = worker_residence_city_id,
            ProvinceId = worker_residence_province_id,
            FirstName = user.FirstName,
            LastName = user.LastName,
            FatherName = worker_fathername,
            BirthDate = worker_date_birth,
            BirthCityId = worker_birth_city_id,
            BirthProvinceId = worker_birth_province_id,
            MarriageStatus = worker_marriage,
            Gender = worker_gender,
            PersonalImageUrl = image_worker_image_personal,
            NationalCardImageUrl = image_worker_image_card_meli,
            BirthCertificateFirstPageImageUrl = image_worker_image_shenasname,
            PlaceOfResidenceImageUrl = image_worker_image_mahal_sokonat,
            WaterAndElectricBillImageUrl = image_worker_image_ghabz_ab,
            BusinessRelatedDocumentsImageUrl = image_worker_image_kasbkar,
            SignImageUrl = image_worker_image_emza,
            SANAImageUrl = image_worker_image_sana,
            Address = worker_address,
            CreatedAtUtc = DateTime.Now,
            IsDeleted = false
        };

        // The worker must be inserted first, because each expertise row needs the Id of the entity
        // that AddAsync returns.
        var addedWorker = await _workerRepository.AddAsync(worker, cancellationToken);

        // The form field is expected to be a JSON array of objects whose Id is a WorkerSkill id,
        // for example [{"Id":"…"}].
        var selectedSkills = JsonConvert.DeserializeObject<List<WorkerSkillModel>>(worker_skills);

        // Each array entry becomes one WorkerExpertise row, saved with its own AddAsync call, so
        // an empty array leaves the worker with no skills.
        foreach (var item in selectedSkills)
        {
            var workerExpertise = new WorkerExpertise
            {
                WorkerId = addedWorker.Id,
                WorkerSkillId = item.Id
            };
            await _workerExpertiseRepository.AddAsync(workerExpertise, cancellationToken);
        }

        return Json(new MessageModel<bool, string>(true, "اطلاعات متخصص با موفقیت ذخیره شد!"));

    }

    /// <summary>
    /// Detail page. It loads the worker with its residence and birth cities, the worker's expertise
    /// rows with their skills, and every province for the view's lookups.
    /// </summary>
    [HttpGet("home/services/workers/{id}/show")]
    public async Task<IActionResult> ShowWorkerDetail(Guid id, CancellationToken cancellationToken)
    {
        var worker = await _workerRepository.TableNoTracking.Include(p => p.City).Include(p => p.BirthCity).Where(p => p.Id == id).FirstOrDefaultAsync();
        // Rows whose WorkerSkill does not load are filtered out, so the view can read each row's
        // skill without a null check.
        var workerExpertise = await _workerExpertiseRepository.TableNoTracking.Include(p => p.WorkerSkill).Where(p => p.WorkerSkill != null && p.WorkerId == id).ToListAsync();
        var list_provinces = await _provinceRepository.TableNoTracking.ToListAsync();

        ViewBag.List_Province = list_provinces;
        ViewBag.show_worker = worker;
        ViewBag.show_worker_experience = workerExpertise;
        return View("~/Views/Home/Workers/Show.cshtml");
    }

    /// <summary>
    /// Changes a worker's status. Status 1 may be saved without a reason; any other value needs a
    /// reason that is not blank. For example, status 2 with reason "  " is refused.
    /// </summary>
    [HttpPost("home/services/workers/{id}/Status")]
    public async Task<IActionResult> EditStatusWorkerDetail(Guid id, int worker_status, string worker_reason, CancellationToken cancellationToken)
    {
        var worker = await _workerRepository.TableNoTracking.Where(p => p.Id == id).FirstOrDefaultAsync();

        if (worker_status != 1 && string.IsNullOrWhiteSpace(worker_reason))
        {
            return Json(new MessageModel<bool, string>(false, "لطفا دلیل رد شدن یا تایید نکردن را بنویسید"));
        }

        worker.Status = worker_status;
        // The reason is written for every status, including 1, so it replaces any earlier
        // rejection text with whatever was posted.
        worker.RejectionReason = worker_reason;

        await _workerRepository.UpdateAsync(worker, cancellationToken);

        return Json(new MessageModel<bool, string>(true, "اطلاعات بروز رسانی شد"));
    }

    /// <summary>
    /// Edit form. It loads the same worker data as the detail page, minus the expertise rows, plus
    /// the province list.
    /// </summary>
    [HttpGet("home/services/workers/{id}/edit")]
    public async Task<IActionResult> EditWorkerDetail(Guid id, CancellationToken cancellationToken)
    {
        var worker = await _workerRepository.TableNoTracking.Include(p => p.City).Include(p => p.BirthCity).Where(p => p.Id == id).FirstOrDefaultAsync();
        var list_provinces = await _provinceRepository.TableNoTracking.ToListAsync();

        ViewBag.List_Province = list_provinces;
        ViewBag.show_worker = worker;

        return View("~/Views/Home/Workers/Edit.cshtml");
    }


    /// <summary>
    /// Updates a worker. Every image is optional: a missing file keeps the stored path. The scalar
    /// fields are always overwritten with the posted values.
    /// </summary>
    [HttpPost("home/services/workers/{id}")]
    public async Task<IActionResult> workerDetailUpdate(
         Guid id,
         int worker_userId,
        string worker_fathername,
        DateTime worker_date_birth,
        int worker_marriage,
        int worker_gender,
        string? worker_address,
        Guid worker_residence_province_id,
        Guid worker_residence_city_id,
        Guid worker_birth_province_id,
        Guid worker_birth_city_id,
        IFormFile? worker_image_personal,
        IFormFile? worker_image_card_meli,
        IFormFile? worker_image_shenasname,
        IFormFile? worker_image_mahal_sokonat,
        IFormFile? worker_image_ghabz_ab,
        IFormFile? worker_image_kasbkar,
        IFormFile? worker_image_sana,
        IFormFile? worker_image_emza,
        CancellationToken cancellationToken)
    {
        // FirstAsync throws when no worker has this id, so an unknown id ends in an exception
        // instead of a JSON message.
        var worker = await _workerRepository.Table.Where(e => e.Id == id).FirstAsync();
        string? image_worker_image_personal;
        string? image_worker_image_card_meli;
        string? image_worker_image_shenasname;
        string? image_worker_image_mahal_sokonat;
        string? image_worker_image_ghabz_ab;
        string? image_worker_image_kasbkar;
        string? image_worker_image_sana;
        string? image_worker_image_emza;

        // ProcessImageUploadOrFail turns a failed upload into an exception. The catch turns its
        // message back into a JSON failure before any field of the worker is changed.
        try
        {
             image_worker_image_personal = await ProcessImageUploadOrFail(worker_image_personal, worker_userId);
             image_worker_image_card_meli = await ProcessImageUploadOrFail(worker_image_card_meli, worker_userId);
             image_worker_image_shenasname = await ProcessImageUploadOrFail(worker_image_shenasname, worker_userId);
             image_worker_image_mahal_sokonat = await ProcessImageUploadOrFail(worker_image_mahal_sokonat, worker_userId);
             image_worker_image_ghabz_ab = await ProcessImageUploadOrFail(worker_image_ghabz_ab, worker_userId);
             image_worker_image_kasbkar = await ProcessImageUploadOrFail(worker_image_kasbkar, worker_userId);
             image_worker_image_sana = await ProcessImageUploadOrFail(worker_image_sana, worker_userId);
             image_worker_image_emza = await ProcessImageUploadOrFail(worker_image_emza, worker_userId);
        }
        catch (Exception ex)
        {
            return Json(new MessageModel<bool, string>(false, ex.Message));
        }


        // A null result means no file was posted, so ?? keeps the current path. A new upload
        // replaces the path stored in the row.
        worker.PersonalImageUrl = image_worker_image_personal ?? worker.PersonalImageUrl;
        worker.NationalCardImageUrl = image_worker_image_card_meli ?? worker.NationalCardImageUrl;
        worker.BirthCertificateFirstPageImageUrl = image_worker_image_shenasname ?? worker.BirthCertificateFirstPageImageUrl;
        worker.PlaceOfResidenceImageUrl = image_worker_image_mahal_sokonat ?? worker.PlaceOfResidenceImageUrl;
        worker.WaterAndElectricBillImageUrl = image_worker_image_ghabz_ab ?? worker.WaterAndElectricBillImageUrl;
        worker.BusinessRelatedDocumentsImageUrl = image_worker_image_kasbkar ?? worker.BusinessRelatedDocumentsImageUrl;
        worker.SignImageUrl = image_worker_image_emza ?? worker.SignImageUrl;
        worker.SANAImageUrl = image_worker_image_sana ?? worker.SANAImageUrl;

        // worker_userId is used only to choose the upload folder. The worker's UserId and its
        // copied names are never changed here.
        worker.FatherName = worker_fathername;
        worker.BirthDate = worker_date_birth;
        worker.Address = worker_address;
        worker.CityId = worker_residence_city_id;
        worker.ProvinceId = worker_residence_province_id;
        worker.BirthCityId = worker_birth_city_id;
        worker.BirthProvinceId = worker_birth_province_id;
        worker.MarriageStatus = worker_marriage;
        worker.Gender = worker_gender;

        await _workerRepository.UpdateAsync(worker, cancellationToken);

        return Json(new MessageModel<bool, string>(true, "اطلاعات متخصص به روز شد"));
    }


    /// <summary>
    /// Saves one image under a per-user folder and reports the result as an UploadResponse instead
    /// of throwing for a bad extension or an empty file.
    /// </summary>
    [NonAction]
    public async Task<UploadResponse> UploadImageAsync(IFormFile file_image, int userId)
    {
        // For user 42 the folder is \BmsStorage\Content\KycAttachments\42. It starts with a
        // backslash, so it is not relative to the application's working folder.
        var uploadPath = Path.Combine("\\BmsStorage", "Content", "KycAttachments", userId.ToString());


        if (!Directory.Exists(uploadPath))
        {
            Directory.CreateDirectory(uploadPath);
        }


        // Lowercasing lets ".JPG" pass the check below. A name with no extension yields an empty
        // string, which is not in the list and is refused.
        var fileExtension = Path.GetExtension(file_image.FileName)?.ToLower();


        var allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };

        if (!allowedExtensions.Contains(fileExtension))
        {
            return new UploadResponse
            {
                Success = false,
                ErrorMessage = "(png,jpg,jpeg)نوع تصویر ارسالی مجاز نمی باشد"
            };
        }

        if (file_image.Length > 0)
        {
            // The name is a UTC timestamp such as 20240131-142501 (year, month, day, then hour,
            // minute, second), a dash, the number from RandomGenerator.Generate(1000000, 9999999),
            // and the uploaded extension. The random part keeps two uploads made in the same
            // second from sharing a name.
            var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{RandomGenerator.Generate(1000000, 9999999)}{fileExtension}";

            var filePath = Path.Combine(uploadPath, fileName);

            using (var stream = new MemoryStream())
            {
                await file_image.CopyToAsync(stream);
                // CopyToAsync leaves the position at the end of the stream. It must be reset so
                // that Image.FromStream reads from the first byte.
                stream.Position = 0;

                using (var originalImage = Image.FromStream(stream))
                using (var resizedImage = ResizeImage(originalImage, 800, 600))
                {
                    // The content is always encoded as JPEG, whatever format was uploaded.
                    resizedImage.Save(filePath, ImageFormat.Jpeg);
                }
            }

            // The folder prefix is joined with '/', so the stored value is relative to the
            // KycAttachments folder and not a full disk path.
            return new UploadResponse
            {
                Success = true,
                FileName = userId.ToString() + '/' + fileName
            };
        }

        return new UploadResponse
        {
            Success = false,
            ErrorMessage = "فایل نامعتبر است"
        };
    }
    /// <summary>
    /// Shrinks an image to fit inside maxWidth by maxHeight while keeping its aspect ratio. It
    /// never enlarges: an image that is under both limits comes back as the same object, and
    /// otherwise the scale ratio is at least 1.
    /// </summary>
    private Image ResizeImage(Image img, int maxWidth, int maxHeight)
    {
        if (img.Height < maxHeight && img.Width < maxWidth)
        {

            return img;
        }

        // Example with 1600x900 and a 800x600 box: widthRatio is 2 and heightRatio is 1.5. The
        // larger one, 2, is used, giving 800x450.
        double widthRatio = (double)img.Width / maxWidth;
        double heightRatio = (double)img.Height / maxHeight;


        double ratio = Math.Max(widthRatio, heightRatio);


        int newWidth = (int)Math.Floor(img.Width / ratio);
        int newHeight = (int)Math.Floor(img.Height / ratio);

        // The new bitmap is 24-bit RGB, so any transparency from a PNG is lost when it is redrawn.
        var bitmap = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight),
                        new Rectangle(0, 0, img.Width, img.Height),
                        GraphicsUnit.Pixel);
        }

        return bitmap;
    }

    /// <summary>
    /// Turns the flat skill list into a tree keyed on ParentId. Roots are the skills with a null
    /// ParentId, and each level is sorted by Order. Level starts at the level argument and grows by
    /// one per generation, and ParentName holds the direct parent's name.
    /// </summary>
    private List<ServiceCategoryDto> BuildCategoryTree(IEnumerable<WorkerSkill> skills, int level = 0)
    {
        // The lookup's indexer returns an empty sequence for a key that has no entries, so leaf
        // skills get an empty Children list. Skills whose ParentId matches no loaded skill are
        // never reached from the roots and are left out.
        var lookup = skills.ToLookup(c => c.ParentId);
        List<ServiceCategoryDto> BuildTree(Guid? parentId, int currentLevel, string? parentName)
        {
            return lookup[parentId]?.OrderBy(c => c.Order)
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
                       Logo = category.Logo,
                       CreatedAtUtc = category.CreatedAtUtc,
                       Children = BuildTree(category.Id, currentLevel + 1, category.Name)
                   })
                   .ToList() ?? new List<ServiceCategoryDto>();
        }

        return BuildTree(null, level, null);
    }


    /// <summary>
    /// Walks the tree depth-first, adding each node before its children, and skips nodes whose
    /// ParentListId is null. For example, root A with child B, where B has child C, gives [B, C].
    /// </summary>
    [NonAction]
    public List<ServiceCategoryDto> FlattenCategoryTree(List<ServiceCategoryDto> categoryTree)
    {
        var flatList = new List<ServiceCategoryDto>();

        void Traverse(ServiceCategoryDto category)
        {
            if (category.ParentListId != null)
            {
                flatList.Add(category);
            }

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

    /// <summary>
    /// Upload wrapper for optional files. It returns null when no file was posted so the caller
    /// keeps the old path, returns the relative file name on success, and throws an Exception
    /// carrying UploadImageAsync's error message on failure.
    /// </summary>
    private async Task<string?> ProcessImageUploadOrFail(IFormFile? file, int userId)
    {
        if (file == null) return null;

        var result = await UploadImageAsync(file, userId);
        if (!result.Success)
        {
            throw new Exception(result.ErrorMessage);
        }

        return result.FileName;
    }
    #endregion
}
