/*
 * Admin pages for managing header banners: listing, creating, editing, soft-deleting them and
 * clearing single picture slots. Each banner holds up to ten picture slots. Create and update send
 * every uploaded file through UploadImageAsync, which checks the extension, shrinks the image with
 * ResizeImage and saves it as JPEG in a fixed storage folder. Only the generated file name is
 * stored on the Headers row. The category list is loaded into ViewBag before every form view so
 * that the view's category select can be filled, including when an error re-shows the form.
 */
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Settings;
using Symero.Apart.Presentation.Models.Kyc;
using Symero.Apart.Utilities.Utilities;
using Symero.Apart.WebInfra.ModelState;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Symero.Apart.Presentation.Controllers.Home
{
    /// <summary>
    /// MVC controller that serves Razor views from explicit paths under Views/Home/Settings/Banner
    /// rather than by convention, and redirects back to the banner list after each write.
    /// </summary>
    public class SettingController : Controller
    {
        /// <summary>
        /// Banner rows; every read and write in this controller goes through this repository's
        /// Table, so entities come back tracked for the later UpdateAsync calls.
        /// </summary>
        private readonly IRepository<Headers> _headerRepository;
        /// <summary>
        /// Source of the category choices shown on the create and edit forms.
        /// </summary>
        private readonly IRepository<HeaderCategory> _headerCategoriesRepository;

        public SettingController(IRepository<Headers> headerRepository, IRepository<HeaderCategory> headerCategoriesRepository)
        {
            _headerRepository = headerRepository;
            _headerCategoriesRepository = headerCategoriesRepository;
        }

        [HttpGet("home/settings/banner")]
        public async Task<IActionResult> listBanner()
        {
            // Soft-deleted banners (IsDeleted true) are left out, and each banner's Category is
            // loaded eagerly so the list view can show the category without further queries.
            var list_banner = await _headerRepository.Table.Include(e => e.Category).Where(e => e.IsDeleted == false).ToListAsync();
            ViewBag.list_banner = list_banner;
            return View("~/Views/Home/Settings/Banner/List.cshtml");
        }

        /// <summary>
        /// Shows the empty create form; the categories it needs are put in
        /// ViewBag.CategorySelectList.
        /// </summary>
        [HttpGet("home/settings/banner/create")]
        public async Task<IActionResult> createBanner()
        {
            // Loads every category with no filter or ordering.
            ViewBag.CategorySelectList = await _headerCategoriesRepository.Table.ToListAsync();
            return View("~/Views/Home/Settings/Banner/Create.cshtml");
        }

        /// <summary>
        /// Binds each form field by its parameter name, so the form inputs must be named cat_file1
        /// to cat_file10, cat_title and so on. Only cat_file1 is required; the other nine files may
        /// be left out.
        /// </summary>
        [HttpPost("home/settings/banner/create")]
        public async Task<IActionResult> saveBanner(
            IFormFile? cat_file1,
            IFormFile? cat_file2,
            IFormFile? cat_file3,
            IFormFile? cat_file4,
            IFormFile? cat_file5,
            IFormFile? cat_file6,
            IFormFile? cat_file7,
            IFormFile? cat_file8,
            IFormFile? cat_file9,
            IFormFile? cat_file10,
            string cat_title,
            string cat_description,
            string? cat_isactive,
            Guid cat_category,
            string? cat_link,
            CancellationToken cancellationToken)
        {
            // Any exception, including the file-type BadRequestException thrown by
            // UploadImageAsync, is caught below and shown on the create form rather than returned
            // as an error status.
            try
            {
                // The categories are loaded before any validation so that every return of the
                // Create view below still has ViewBag.CategorySelectList set.
                ViewBag.CategorySelectList = await _headerCategoriesRepository.Table.ToListAsync();

                // Title and description are both required; a null or empty value for either
                // re-shows the form with an error message before any file is written.
                if (string.IsNullOrEmpty(cat_title) || string.IsNullOrEmpty(cat_description))
                {
                    ViewData["ErrorMessage"] = "جای خالی را پر کنید";
                    return View("~/Views/Home/Settings/Banner/Create.cshtml");
                }

                // Same folder that UploadImageAsync builds and creates on its own, so this check
                // only matters when no upload happens.
                var storagePath = Path.Combine("\\BmsStorage", "Content", "Setting", "Header");
                if (!Directory.Exists(storagePath))
                {
                    Directory.CreateDirectory(storagePath);
                }

                // A banner needs a first picture. Without cat_file1 the form is shown again and
                // nothing is saved.
                if (cat_file1 == null)
                {
                    ViewData["ErrorMessage"] = "وارد کردن تصویر شماره یک ضرورری است";
                    return View("~/Views/Home/Settings/Banner/Create.cshtml");
                 }

                // Files are uploaded one after another in slot order. If one is rejected, the
                // catch block handles it and no Headers row is added.
                string? file_image1 = await UploadImageAsync(cat_file1);
                // An empty slot stays null, so the matching picture column is saved as null.
                string? file_image2 = cat_file2 == null ? null : await UploadImageAsync(cat_file2);
                string? file_image3 = cat_file3 == null ? null : await UploadImageAsync(cat_file3);
                string? file_image4 = cat_file4 == null ? null : await UploadImageAsync(cat_file4);
                string? file_image5 = cat_file5 == null ? null : await UploadImageAsync(cat_file5);
                string? file_image6 = cat_file6 == null ? null : await UploadImageAsync(cat_file6);
                string? file_image7 = cat_file7 == null ? null : await UploadImageAsync(cat_file7);
                string? file_image8 = cat_file8 == null ? null : await UploadImageAsync(cat_file8);
                string? file_image9 = cat_file9 == null ? null : await UploadImageAsync(cat_file9);
                string? file_image10 = cat_file10 == null ? null : await UploadImageAsync(cat_file10);
                // IsActive and Links are stored exactly as posted. CategoryId is taken from the
                // form and is not checked against the loaded category list.
                var data = new Headers
                {
                    Title = cat_title,
                    Description = cat_description,
                    IsActive = cat_isactive,
                    CategoryId = cat_category,
                    Links = cat_link,
                    picture1= file_image1,
                    picture2= file_image2,
                    picture3= file_image3,
                    picture4= file_image4,
                    picture5= file_image5,
                    picture6= file_image6,
                    picture7= file_image7,
                    picture8= file_image8,
                    picture9= file_image9,         
                    picture10= file_image10,
                    CreatedAtUtc = DateTime.Now,
                };
                // The row is only added after all uploads have finished.
                await _headerRepository.AddAsync(data, cancellationToken);

                // Post-redirect-get: a refresh of the list page will not post the form again.
                return Redirect("/home/settings/banner");
            }
            catch (Exception ex)
            {
                // Puts the exception's own message after a fixed prefix so that it can be shown on
                // the form.
                ViewData["ErrorMessage"] = "خطای سیستمی رخ داده است: " + ex.Message;
                return View("~/Views/Home/Settings/Banner/Create.cshtml");
            }
        }

        /// <summary>
        /// The edit form takes the banner as its model. The lookup ignores IsDeleted, so
        /// soft-deleted banners can still be opened by id, and an unknown id passes a null model to
        /// the view.
        /// </summary>
        [HttpGet("home/settings/banner/{id}/edit")]
        public async Task<IActionResult> detailHeaders([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            // The edit view reads categories from ViewBag.list_header_category, not from the
            // CategorySelectList key used by the create views.
            var list_header_category = await _headerCategoriesRepository.Table.ToListAsync();
            ViewBag.list_header_category = list_header_category;
            var header = await _headerRepository.Table.Where(e => e.Id == id).FirstOrDefaultAsync();
            return View("~/Views/Home/Settings/Banner/Edit.cshtml", header);
        }

        /// <summary>
        /// Takes the same form fields as saveBanner plus the route id. There is no try/catch here,
        /// so a rejected file type or an unknown id throws out of the action.
        /// </summary>
        [HttpPost("home/settings/banner/{id}/update")]
        public async Task<IActionResult> updateHeaders(
        [FromRoute] Guid id,
        IFormFile? cat_file1,
        IFormFile? cat_file2,
        IFormFile? cat_file3,
        IFormFile? cat_file4,
        IFormFile? cat_file5,
        IFormFile? cat_file6,
        IFormFile? cat_file7,
        IFormFile? cat_file8,
        IFormFile? cat_file9,
        IFormFile? cat_file10,
        string cat_title,
        string cat_description,
        string? cat_isactive,
        Guid cat_category,
        string? cat_link,
        CancellationToken cancellationToken)
        {
            // Loaded here under CategorySelectList, although this action only redirects and never
            // renders a view.
            ViewBag.CategorySelectList = await _headerCategoriesRepository.Table.ToListAsync();

            // FirstAsync throws when no banner has this id.
            var header = await _headerRepository.Table.Where(e => e.Id== id).FirstAsync();
           
            // Only the slots that got a new file are uploaded; a null file keeps the slot as null
            // here.
            string? file_image1 = cat_file1 == null ? null : await UploadImageAsync(cat_file1);
            string? file_image2 = cat_file2 == null ? null : await UploadImageAsync(cat_file2);
            string? file_image3 = cat_file3 == null ? null : await UploadImageAsync(cat_file3);
            string? file_image4 = cat_file4 == null ? null : await UploadImageAsync(cat_file4);
            string? file_image5 = cat_file5 == null ? null : await UploadImageAsync(cat_file5);
            string? file_image6 = cat_file6 == null ? null : await UploadImageAsync(cat_file6);
            string? file_image7 = cat_file7 == null ? null : await UploadImageAsync(cat_file7);
            string? file_image8 = cat_file8 == null ? null : await UploadImageAsync(cat_file8);
            string? file_image9 = cat_file9 == null ? null : await UploadImageAsync(cat_file9);
            string? file_image10 = cat_file10 == null ? null : await UploadImageAsync(cat_file10);

            //دوباره مقدار دهی شود
            header.picture1 = file_image1 ?? header.picture1;
            // The ?? keeps the stored picture when no new file came for that slot. For example,
            // posting only cat_file3 replaces picture3 and leaves the other nine untouched.
            // Clearing a picture goes through DeleteHeaderPocture instead.
            header.picture2 = file_image2 ?? header.picture2;
            header.picture3 = file_image3 ?? header.picture3;
            header.picture4 = file_image4 ?? header.picture4;
            header.picture5 = file_image5 ?? header.picture5;
            header.picture6 = file_image6 ?? header.picture6;
            header.picture7 = file_image7 ?? header.picture7;
            header.picture8 = file_image8 ?? header.picture8;
            header.picture9 = file_image9 ?? header.picture9;
            header.picture10 = file_image10 ?? header.picture10;
            // Text fields are always overwritten, so an empty title or description posted here is
            // saved as it is, with no check like the one in saveBanner.
            header.Title = cat_title;
            header.Description = cat_description;
            header.IsActive = cat_isactive;
            header.CategoryId = cat_category;
            header.Links = cat_link;

            // header was loaded from Table and is tracked, so the changes above are written by
            // this update.
            await _headerRepository.UpdateAsync(header, cancellationToken);

            return Redirect("/home/settings/banner");
        }

        /// <summary>
        /// Soft delete: the row stays in the table and is only hidden from listBanner through
        /// IsDeleted.
        /// </summary>
        [HttpDelete("home/settings/banner/{id}")]
        public async Task<IActionResult> DeleteHeader(Guid id, CancellationToken cancellationToken)
        {
            // Looks the banner up by id alone, whether or not it was already deleted.
            var header = await _headerRepository.Table
                .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

            // DeletedAtUtc uses UtcNow.
            header.IsDeleted = true; 
            header.DeletedAtUtc = DateTime.UtcNow;

            await _headerRepository.UpdateAsync(header, cancellationToken);

            // Answers with a JSON success message, because this endpoint is called with HTTP
            // DELETE rather than by a form redirect.
            return Ok(new JsonModel<string>("بنر با موفقیت حذف شد."));
        }

        /// <summary>
        /// Clears one picture slot, chosen by the namePhoto route segment, for example POST
        /// home/settings/banner/{id}/picture4. The stored image file itself is left on disk.
        /// </summary>
        [HttpPost("home/settings/banner/{id}/{namePhoto}")]
        public async Task<IActionResult> DeleteHeaderPocture(Guid id, string namePhoto ,CancellationToken cancellationToken)
        {
            var header = await _headerRepository.Table
                .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

            // Only the exact names picture1 to picture10 match. Any other value changes no field,
            // but the update below still runs.
            switch (namePhoto)
            {
                case "picture1":
                    header.picture1 = "";
                    break;
                case "picture2":
                    header.picture2 = "";
                    break;
                case "picture3":
                    header.picture3 = "";
                    break;
                case "picture4":
                    header.picture4 = "";
                    break;
                case "picture5":
                    header.picture5 = "";
                    break;
                case "picture6":
                    header.picture6 = "";
                    break;
                case "picture7":
                    header.picture7 = "";
                    break;
                case "picture8":
                    header.picture8 = "";
                    break;
                case "picture9":
                    header.picture9 = "";
                    break;
                case "picture10":
                    header.picture10 = "";
                    break;
            }

            // Saves the banner even when no slot matched.
            await _headerRepository.UpdateAsync(header, cancellationToken);

            return Redirect("/home/settings/banner");

        }

        /// <summary>
        /// NonAction keeps this public helper from being routed as an endpoint. It returns the
        /// stored file name, or an empty string when the file has zero length.
        /// </summary>
        [NonAction]
        public async Task<string?> UploadImageAsync(IFormFile file_image)
        {
            // The folder is built and created on each call, so an upload works even if the storage
            // folder was removed in the meantime.
            var storagePath = Path.Combine("\\BmsStorage", "Content", "Setting", "Header");
            if (!Directory.Exists(storagePath))
            {
                Directory.CreateDirectory(storagePath);
            }
            // The extension check is case-insensitive: "photo.PNG" gives ".png". A name with no
            // extension gives an empty string, which is not in the list and is rejected.
            var extension = Path.GetExtension(file_image.FileName)?.ToLower();
            var allowedExtensions = new List<string> { ".jpeg", ".jpg", ".png" };
            // Only JPEG and PNG extensions pass. The check looks at the file name only; the
            // content is checked when Image.FromStream decodes it below.
            if (allowedExtensions.Contains(extension) == false)
            {
                throw new BadRequestException("نوع فایل مجاز نمی باشد");
            }

            // A zero-length file skips saving and returns an empty string instead of a file name.
            if (file_image.Length > 0)
            {
                // The name joins the UTC time to the second with a random number from the range
                // 1000000–9999999, for example 20240101-120000-4821937.png, so two uploads in the
                // same second only collide if the random part matches too. The upload's original
                // extension is kept even though the bytes are saved as JPEG.
                var fileName = $"{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")}-{RandomGenerator.Generate(1000000, 9999999)}{extension}";

                var filePath = Path.Combine(storagePath, fileName);

                // The upload is copied into memory first because Image.FromStream needs a seekable
                // stream and this stream must outlive the decoded image.
                using (var stream = new MemoryStream())
                {
                    await file_image.CopyToAsync(stream);
                    // CopyToAsync leaves the position at the end, so it is rewound before the
                    // image is decoded.
                    stream.Position = 0; 
                    // A file that is not a valid image throws here. Nothing is written to disk in
                    // that case, and the error goes to the caller's handling.
                    using (var sourceImage = System.Drawing.Image.FromStream(stream))
                    {
                        // The image is fitted inside 800×600 while keeping its aspect ratio.
                        using (var image = ResizeImage(sourceImage, 800, 600))
                        {
                            image.Save(filePath, ImageFormat.Jpeg);
                        }
                    }
                }

                // Only the bare file name is returned for storing in the database. The full path
                // is built from storagePath again wherever it is needed.
                return fileName;
            }

            // Reached only for an empty file; the caller stores this empty string in the picture
            // slot.
            return "";
        }


        /// <summary>
        /// Scales img down to fit inside maxWidth by maxHeight, keeping the aspect ratio; a smaller
        /// image is never enlarged.
        /// </summary>
        private System.Drawing.Image ResizeImage(System.Drawing.Image img, int maxWidth, int maxHeight)
        {
            // Both sides must be strictly smaller to skip the resize. An image exactly 800 wide
            // still goes through the redraw with a ratio of 1.
            if ((img.Height < maxHeight) && (img.Width < maxWidth))
                return img;

            // Each ratio shows how far a side goes past its limit. The larger one decides the
            // scale, so both sides end up inside the box.
            var ratioX = (double)img.Width / maxWidth;
            var ratioY = (double)img.Height / maxHeight;
            var ratio = Math.Max(ratioX, ratioY);

            // Example: 1600×900 gives ratioX 2 and ratioY 1.5, so the ratio is 2 and the result is
            // 800×450. 1000×1200 gives 1.25 and 2, so the ratio is 2 and the result is 500×600.
            // Math.Floor rounds down, so neither side goes past its limit.
            var newWidth = (int)Math.Floor(img.Width / ratio);
            var newHeight = (int)Math.Floor(img.Height / ratio);

            // A 24-bit RGB bitmap has no alpha channel, so PNG transparency is lost in the resized
            // copy.
            var newImage = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(newImage))
            {
                // High-quality compositing, bicubic interpolation and smoothing make the
                // downscaled image look better, at some cost in speed.
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;

                // Draws the whole source rectangle into the smaller target rectangle; this
                // performs the actual scaling.
                g.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
            }

            // The caller takes ownership of the new bitmap and disposes it.
            return newImage;
        }
    }
}
