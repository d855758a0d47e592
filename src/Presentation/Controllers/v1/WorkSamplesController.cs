/*
 * Exposes versioned HTTP endpoints where signed-in users create, list, fetch, update, re-status
 * and delete their work samples. Each work sample holds up to ten pictures and five videos. Every
 * action first resolves the caller from the identity claim and looks up the matching user row.
 * Uploads go through Upload, which resizes images with ResizeImage and writes videos unchanged.
 * SetPictureProperty and SetVideoProperty then store the generated file name in the numbered
 * property by reflection. Read endpoints rewrite the stored bare file names into absolute https
 * URLs under the storage path for the owning user.
 */
using System.Drawing;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Presentation.Models.Worker;
using Symero.Apart.Utilities;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class WorkSamplesController :
        BaseController
    {
        /// <summary>
        /// Resolved once per controller instance and used to stamp creation and update times with
        /// Tehran local time rather than UTC; FindSystemTimeZoneById throws if the host has no zone
        /// with this id.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<WorkSample> _workSampleRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<ServiceFactor> _workRepository;

        public WorkSamplesController(IRepository<WorkSample> workSample, IRepository<User> userRepository, IRepository<ServiceFactor> workRepository)
        {
            _workSampleRepository = workSample;
            _userRepository = userRepository;
            _workRepository = workRepository;
            _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        }

        /// <summary>
        /// Sets the status of one of the caller's own samples to any short value given in the
        /// query; no range check is made on status.
        /// </summary>
        [HttpGet("Status")]
        public async Task<IActionResult> ChangeStatus([FromQuery] Guid id, [FromQuery] short status)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            // The user id from the claim is a string, so the row id is converted with ToString for
            // the comparison; a missing or unknown claim ends in the invalid_user_name error.
            var userAccount = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id.ToString() == userId);
            if (userAccount is null)
                throw new BadRequestException(Translate.invalid_user_name);

            WorkSample workSample;
            try
            {
                // Uses the tracked Table rather than TableNoTracking so the entity loaded here is
                // the one UpdateAsync then saves; filtering on UserId means another user's sample
                // comes back as null.
                workSample = await _workSampleRepository.Table
                    .Include(t => t.User)
                    .Include(t => t.Work)
                    .FirstOrDefaultAsync(t => t.Id == id && t.UserId == userAccount.Id);
            }
            catch (DbUpdateException e)
            {
                var innerExceptionMessage = e.InnerException?.Message;
                return BadRequest(innerExceptionMessage);
            }
            if (workSample == null) throw new BadRequestException(Translate.invalid_work_sample);

            workSample.Status = status;
            await _workSampleRepository.UpdateAsync(workSample);

            // The response is the updated entity with its User and Work navigations loaded.
            return Ok(workSample);
        }

        /// <summary>
        /// Returns the sample with this id as a list of zero or one items, with User and Work
        /// included; the query does not filter by owner, so any signed-in user can read any sample.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetWorkSampleById([FromRoute] Guid id)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var userAccount = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id.ToString() == userId);
            if (userAccount is null)
                throw new BadRequestException(Translate.invalid_user_name);

            // No-tracking query, so the URL rewriting below changes only the returned objects and
            // never the stored file names.
            var result = await _workSampleRepository.TableNoTracking
                .Include(t => t.User)
                .Include(t => t.Work)
                .Where(t => t.Id == id)
                .ToListAsync();
            if (result is null)
                throw new BadRequestException(Translate.invalid_work_sample);

            result.ForEach(sample =>
            {
                if (!string.IsNullOrEmpty(sample.Picture1))
                    sample.Picture1 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture1}";

                if (!string.IsNullOrEmpty(sample.Picture2))
                    sample.Picture2 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture2}";

                if (!string.IsNullOrEmpty(sample.Picture3))
                    sample.Picture3 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture3}";

                if (!string.IsNullOrEmpty(sample.Picture4))
                    sample.Picture4 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture4}";

                if (!string.IsNullOrEmpty(sample.Picture5))
                    sample.Picture5 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture5}";

                if (!string.IsNullOrEmpty(sample.Picture6))
                    sample.Picture6 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture6}";

                if (!string.IsNullOrEmpty(sample.Picture7))
                    sample.Picture7 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture7}";

                if (!string.IsNullOrEmpty(sample.Picture8))
                    sample.Picture8 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture8}";

                if (!string.IsNullOrEmpty(sample.Picture9))
                    sample.Picture9 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture9}";

                if (!string.IsNullOrEmpty(sample.Picture10))
                    sample.Picture10 = $"https://{Request.Host}/storage/content/WorkSample/{sample.UserId}/{sample.Picture10}";

            });
            return Ok(result);
        }

        /// <summary>
        /// Lists every sample owned by the user whose integer id is in the route, after checking
        /// that both the caller and that user exist; a user with no samples yields an empty list.
        /// </summary>
        [HttpGet("GetAll/{id}")]
        public async Task<IActionResult> GetAllWorkSampleByUserId([FromRoute] int id)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var userAccount = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id.ToString() == userId);
            if (userAccount is null)
                throw new BadRequestException(Translate.invalid_user_name);

            var userAccountExpert = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id == id);
            if (userAccountExpert is null)
                throw new BadRequestException(Translate.invalid_expert_id);


            // Only UserId is filtered here, without Include, so User and Work are not loaded in
            // this response.
            var result = await _workSampleRepository.TableNoTracking.Where(t => t.UserId == id).ToListAsync();
            if (result is null)
                throw new BadRequestException(Translate.invalid_work_sample);

            // Same URL rewriting as GetWorkSampleById, except the folder comes from the looked-up
            // expert id, which equals each sample's UserId because of the filter above.
            result.ForEach(sample =>
            {
                if (!string.IsNullOrEmpty(sample.Picture1))
                    sample.Picture1 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture1}";

                if (!string.IsNullOrEmpty(sample.Picture2))
                    sample.Picture2 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture2}";

                if (!string.IsNullOrEmpty(sample.Picture3))
                    sample.Picture3 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture3}";

                if (!string.IsNullOrEmpty(sample.Picture4))
                    sample.Picture4 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture4}";

                if (!string.IsNullOrEmpty(sample.Picture5))
                    sample.Picture5 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture5}";

                if (!string.IsNullOrEmpty(sample.Picture6))
                    sample.Picture6 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture6}";

                if (!string.IsNullOrEmpty(sample.Picture7))
                    sample.Picture7 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture7}";

                if (!string.IsNullOrEmpty(sample.Picture8))
                    sample.Picture8 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture8}";

                if (!string.IsNullOrEmpty(sample.Picture9))
                    sample.Picture9 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture9}";

                if (!string.IsNullOrEmpty(sample.Picture10))
                    sample.Picture10 = $"https://{Request.Host}/storage/content/WorkSample/{userAccountExpert.Id}/{sample.Picture10}";
            });
            return Ok(result);
        }
        
        
        /// <summary>
        /// Builds a new sample from a multipart form, saves each non-empty file under the caller's
        /// storage folder and fills picture or video slots in upload order before inserting the
        /// row.
        /// </summary>
        [HttpPost]
        [Consumes("multipart/form-data")]
        public async Task<IActionResult> CreateWorkSample([FromForm] WorkSampleModel workSampleModel, CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var userAccount = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id.ToString() == userId);
            if (userAccount is null)
                throw new BadRequestException(Translate.invalid_user_name);

            // An unknown WorkId finds no row, so WorkId is stored as null instead of failing the
            // request.
            var work = await _workRepository.TableNoTracking.FirstOrDefaultAsync(w => w.Id == workSampleModel.WorkId);
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            var sampleWork = new WorkSample
            {
                UserId = userAccount.Id,
                WorkId = work?.Id,
                Description = workSampleModel.Description,
                CreatedAtUtc = iranTime,
                DeletedAtUtc = null,
                IsDeleted = false,
                Status = 0
            };
            try
            {
                // The folder is named after the raw user id string from the claim, matching the
                // {UserId} segment that the read endpoints put into URLs.
                var uploads = Path.Combine(@"\BmsStorage", "Content", "WorkSample", userId);
                if (!Directory.Exists(uploads))
                {
                    Directory.CreateDirectory(uploads);
                }
                if (workSampleModel.files == null)
                {
                    return BadRequest(Translate.invalid_file);
                }
    
                string[] allowedImageExtensions = { ".jpeg", ".jpg", ".png" };
                string[] allowedVideoExtensions = { ".mp4" };
    
                // These counters fill slots from 1 upward in the order files arrive, so the first
                // picture goes to Picture1 and the third video to Video3.
                int pictureIndex = 0;
                int videoIndex = 0;
    
                foreach (var item in workSampleModel.files)
                {
                    // The extension is lower-cased so names like PHOTO.JPG still match the allowed
                    // lists; a file with no extension matches neither list and is rejected below.
                    var ext = Path.GetExtension(item.FileName)?.ToLower();
                    // Zero-length files are skipped entirely: they use up no slot and trigger no
                    // format check.
                    if (item.Length > 0)
                    {
                        // The name is the UTC timestamp to the second plus a seven-digit random
                        // number, such as 20240101-120000-4821937.jpg, so two uploads in the same
                        // second differ only by the random part.
                        string fileName =
                            $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}{ext}";
    
                        if (allowedImageExtensions.Contains(ext))
                        {
                            // A tenth picture has pictureIndex 9 and still fits as Picture10; an
                            // eleventh stops the request with invalid_picture_numbers.
                            if (pictureIndex >= 10)
                            {
                                return BadRequest(Translate.invalid_picture_numbers);
                            }
    
                            await Upload(item, uploads, true, fileName, cancellationToken);
                            SetPictureProperty(sampleWork, pictureIndex + 1, fileName);
                            pictureIndex++;
                        }
                        else if (allowedVideoExtensions.Contains(ext))
                        {
                            // Videos have five slots, so a sixth video returns
                            // invalid_video_numbers.
                            if (videoIndex >= 5)
                            {
                                return BadRequest(Translate.invalid_video_numbers);
                            }
    
                            await Upload(item, uploads, false, fileName, cancellationToken);
                            SetVideoProperty(sampleWork, videoIndex + 1, fileName);
                            videoIndex++;
                        }
                        else
                        {
                            // This exception is thrown inside the try, so the catch below turns it
                            // into the generic invalid_file response rather than
                            // invalid_file_format.
                            throw new BadRequestException(Translate.invalid_file_format);
                        }
                    }
                }
    
                var result = await _workSampleRepository.AddAsync(sampleWork);
                return Ok(result);
            }
            catch (Exception e)
            {
                // Any failure in the folder, upload or insert steps, including the request errors
                // thrown above, ends up as this one BadRequest.
                return BadRequest(Translate.invalid_file);
            }
        }

        /// <summary>
        /// Changes the description and update time of one of the caller's samples and replaces a
        /// single picture or video slot with one new file.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> UpdateWorkSample([FromForm] WorkSampleUpdateModel workSampleModel , CancellationToken cancellationToken)
        {
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            var userId = HttpContext.User.Identity.GetUserId();
            var userAccount = await _userRepository.TableNoTracking.FirstOrDefaultAsync(u => u.Id.ToString() == userId);
            if (userAccount is null)
                throw new BadRequestException(Translate.invalid_user_name);
            
            var work = await _workRepository.TableNoTracking.FirstOrDefaultAsync(w => w.Id == workSampleModel.WorkId);
            // Tracked query limited to the caller's own sample, so UpdateAsync below writes the
            // changes to this loaded entity.
            var currentSample = await _workSampleRepository.Table.FirstOrDefaultAsync(t => t.Id == workSampleModel.Id && t.UserId == userAccount.Id);

            if (currentSample == null)
                throw new BadRequestException(Translate.invalid_work_sample);

            // Description and UpdatedAtUtc are set before the file checks, but they are only saved
            // when UpdateAsync is reached.
            currentSample.Description = workSampleModel.Description;
            currentSample.UpdatedAtUtc = iranTime;
            try
            {
                var uploads = Path.Combine(@"\BmsStorage", "Content", "WorkSample", userId);
                if (!Directory.Exists(uploads))
                {
                    Directory.CreateDirectory(uploads);
                }
                // A request with no file returns before UpdateAsync, so the description change is
                // not saved either.
                if (workSampleModel.file == null)
                {
                    return BadRequest(Translate.invalid_file);
                }

                string[] allowedImageExtensions = { ".jpeg", ".jpg", ".png" };
                string[] allowedVideoExtensions = { ".mp4" };

                var ext = Path.GetExtension(workSampleModel.file.FileName)?.ToLower();

                if (workSampleModel.file.Length > 0)
                {
                    string fileName =
                        $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Utilities.Utilities.RandomGenerator.Generate(1000000, 9999999)}{ext}";

                    if (allowedImageExtensions.Contains(ext))
                    { 
                        await Upload(workSampleModel.file, uploads, true, fileName, cancellationToken);
                        // picPosition picks the slot to overwrite; if it is missing, -1 gives
                        // Picture-1, which does not exist, so the file is written to disk but no
                        // property changes.
                        SetPictureProperty(currentSample, workSampleModel.picPosition ?? -1 , fileName);
                    }
                    else if (allowedVideoExtensions.Contains(ext))
                    {
                        await Upload(workSampleModel.file, uploads, false, fileName, cancellationToken);
                        // The same rule applies to videos: videoPosition 2 overwrites Video2, and
                        // a missing position leaves every slot as it was.
                        SetVideoProperty(currentSample, workSampleModel.videoPosition ?? -1, fileName);
                    }
                    else
                    {
                        throw new BadRequestException(Translate.invalid_file_format);
                    }
                }
                
                await _workSampleRepository.UpdateAsync(currentSample);
                return Ok();
            }
            catch (Exception e)
            {
                return BadRequest(Translate.invalid_file);
            }
        }

        /// <summary>
        /// Deletes a sample only when its UserId, compared as a string with the claim, matches the
        /// caller; unlike the other actions there is no user lookup first.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteWorkSample([FromRoute] Guid id)
        {
            var userId = HttpContext.User.Identity.GetUserId();
            var workSample = await _workSampleRepository.TableNoTracking.FirstOrDefaultAsync(t => t.Id == id && t.UserId.ToString() == userId);

            if (workSample == null)
                throw new BadRequestException(Translate.invalid_work_sample);

            await _workSampleRepository.DeleteAsync(workSample);

            return Ok(id);
        }
        /// <summary>
        /// Writes one upload to uploads/fileName and does nothing for an empty file. Images are
        /// decoded, scaled to fit 800 by 600 and re-encoded as JPEG, and every other file is copied
        /// byte for byte.
        /// </summary>
        private async Task Upload(IFormFile file, string uploads, bool isImage, string fileName, CancellationToken cancellationToken)
        {
            if (file.Length > 0)
            {
                string filePath = Path.Combine(uploads, fileName);

                if (isImage)
                {
                    // The upload is buffered in memory and the position is reset to 0, because
                    // Image.FromStream reads from the current position and would find no data at
                    // the end of the stream.
                    using (var stream = new MemoryStream())
                    {
                        await file.CopyToAsync(stream);
                        stream.Position = 0;
                        using (Image image = Image.FromStream(stream))
                        {
                            using (Image resizedImage = ResizeImage(image, 800, 600))
                            {
                                resizedImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg); // Save in JPEG format
                            }
                        }
                    }
                }
                else
                {
                    // For non-image files, save them directly
                    using (var fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        await file.CopyToAsync(fileStream);
                    }
                }
            }
        }

        /// <summary>
        /// Scales the image down so that it fits within maxWidth by maxHeight while keeping its
        /// aspect ratio, drawing onto a new 24-bit RGB bitmap with high-quality bicubic
        /// interpolation.
        /// </summary>
        private Image ResizeImage(Image img, int maxWidth, int maxHeight)
        {
            // The original instance comes back unchanged only when both sides are strictly
            // smaller; an image exactly 800 wide still goes through a redraw at scale 1.
            if (img.Height < maxHeight && img.Width < maxWidth) return img;

            // The larger of the two ratios decides the scale so that both sides fit. For 1600 by
            // 900, the ratios are 2 and 1.5, the scale is 2 and the result is 800 by 450. For 1000
            // by 1200, the ratios are 1.25 and 2, giving 500 by 600.
            var widthRatio = (double)img.Width / maxWidth;
            var heightRatio = (double)img.Height / maxHeight;
            var scaleFactor = Math.Max(widthRatio, heightRatio);

            // Flooring the results keeps both sides within the limits, even when the division
            // gives a value a fraction of a pixel over.
            var newWidth = (int)Math.Floor(img.Width / scaleFactor);
            var newHeight = (int)Math.Floor(img.Height / scaleFactor);

            // The 24-bit RGB format has no alpha channel, so transparent areas in a PNG are not
            // kept in the saved JPEG.
            var bitmap = new Bitmap( newWidth, newHeight , System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
            }
            return bitmap;
        }

        /// <summary>
        /// Finds the property named Picture plus the position and sets it to path; a position
        /// outside 1 to 10, such as 0 or -1, finds no property and leaves the sample unchanged.
        /// </summary>
        private void SetPictureProperty(WorkSample sample, int position, string path)
        {
            var propertyName = $"Picture{position}";
            PropertyInfo prop = typeof(WorkSample).GetProperty(propertyName);
            prop?.SetValue(sample, path);
        }

        /// <summary>
        /// Works like SetPictureProperty for the Video1 to Video5 properties; a position with no
        /// matching property is ignored without an error.
        /// </summary>
        private void SetVideoProperty(WorkSample sample, int position, string path)
        {
            var propertyName = $"Video{position}";
            PropertyInfo prop = typeof(WorkSample).GetProperty(propertyName);
            prop?.SetValue(sample, path);
        }
    }
}
