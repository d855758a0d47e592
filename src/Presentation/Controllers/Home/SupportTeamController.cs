/*
 * Serves the support-team admin pages. These are a list of all admins, an edit view for one admin
 * and a create form, plus JSON endpoints that create, update and soft-delete admin records through
 * the admin repository. Plain reads use TableNoTracking. Update and delete load through Table, so
 * the fetched entity can be changed and passed back to UpdateAsync. Usernames are checked for
 * clashes before every create or update, and passwords are stored only as PasswordHasher hashes.
 * Failures come back as JSON objects with success false and a message, not as HTTP error codes.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Admin;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Models.Admin;

namespace Symero.Apart.Presentation.Controllers.Home;

public class SupportTeamController : Controller
{
    #region Build Controller

    /// <summary>
    /// Resolved once per controller instance. FindSystemTimeZoneById throws if the host has no
    /// "Asia/Tehran" entry, which makes construction fail.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<Domain.Admin.Admin> _adminRepository;
    private readonly IRepository<Entities.User> _userRepository;

    public SupportTeamController(IRepository<Domain.Admin.Admin> adminRepository,
        IRepository<Entities.User> userRepository)
    {
        _adminRepository = adminRepository;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
        _userRepository = userRepository;
    }

    #endregion

    #region SupportTeam Section

    [HttpGet("home/supportteam/members")]
    public async Task<IActionResult> Members()
    {
        var alladmins = await _adminRepository.TableNoTracking.ToListAsync();
        ViewBag.AllAdmins = alladmins;
        return View("~/Views/Home/SupportTeam/List.cshtml");
    }

    [HttpGet("home/supportteam/member/{id}")]
    public async Task<ActionResult<Domain.Admin.Admin>> GetAdminById(Guid id)
    {
        var admin = await _adminRepository.TableNoTracking.FirstOrDefaultAsync(a => a.Id == id);
        // A missing id yields a JSON error instead of the edit view, so this route answers with
        // either HTML or JSON.
        if (admin is null)
            return new JsonResult(new { success = false, message = Translate.invalid_admin_id, id });
        ViewBag.Admin = admin;
        return View("~/Views/Home/SupportTeam/Edit.cshtml");
    }

    [HttpGet("home/supportteam/create")]
    public async Task<IActionResult> CreateAdmin(AdminRequestModel adminModel)
    {
        return View("~/Views/Home/SupportTeam/Create.cshtml");
    }

    [HttpPost("home/supportteam/create")]
    public async Task<IActionResult> SaveNewAdmin(AdminRequestModel adminModel)
    {
        // There is no IsDeleted filter, so any admin with the same UserName blocks the create,
        // even a soft-deleted one.
        var adminExist = await _adminRepository.TableNoTracking
            .FirstOrDefaultAsync(e => e.UserName == adminModel.UserName);
        if (adminExist is not null)
        {
            return new JsonResult(new { success = false, message = Translate.alert_user_name_exist });
        }

        // The creation stamp is the current Tehran wall-clock time, converted from UTC.
        var iranDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
        var admin = new Domain.Admin.Admin
        {
            FirstName = adminModel.FirstName,
            LastName = adminModel.LastName,
            PhoneNumber = adminModel.PhoneNumber,
            UserName = adminModel.UserName,
            Password = new PasswordHasher<Domain.Admin.Admin>().HashPassword(null, adminModel.Password),
            Status = adminModel.Status,
            Claims = adminModel.Claims,
            CreatedAtUtc = iranDate,
            IsDeleted = false
        };
        await _adminRepository.AddAsync(admin);
        return new JsonResult(new { success = true, message = "عملیات با موفقیت انجام شد!" });
    }


    [HttpPost("home/supportteam/update/{id}")]
    public async Task<IActionResult> UpdateAdmin([FromBody] AdminRequestModel adminModel)
    {
        try
        {
            // The id comes from the body's Id, not the route segment. Loading through Table keeps
            // the instance tracked for the edits below.
            var admin = await _adminRepository.Table.FirstOrDefaultAsync(a => a.Id == adminModel.Id);
            if (admin is null)
            {
                return Json(new { success = false, message = Translate.invalid_admin_id });
            }

            var adminExist = await _adminRepository.TableNoTracking
                .FirstOrDefaultAsync(a => a.UserName == adminModel.UserName && a.Id != adminModel.Id);
            if (adminExist is not null)
            {
                return Json(new { success = false, message = Translate.alert_user_name_exist });
            }

            admin.FirstName = adminModel.FirstName;
            admin.LastName = adminModel.LastName;
            admin.PhoneNumber = adminModel.PhoneNumber;
            admin.UserName = adminModel.UserName;

            // A null or empty password leaves the stored hash unchanged, so the edit form can omit
            // it.
            if (!string.IsNullOrEmpty(adminModel.Password))
            {
                admin.Password = new PasswordHasher<Domain.Admin.Admin>().HashPassword(admin, adminModel.Password);
            }

            admin.Status = adminModel.Status;
            admin.Claims = adminModel.Claims;
            admin.UpdatedAtUtc = DateTime.UtcNow;

            await _adminRepository.UpdateAsync(admin);
            return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = $"خطایی رخ داده است: {ex.Message}" });
        }
    }

    [HttpDelete("home/supportteam/delete/{id}")]
    public async Task<IActionResult> DeleteAdmin(Guid id)
    {
        // Filtering on !IsDeleted makes a repeated delete of the same id report an invalid id
        // instead of overwriting DeletedAtUtc.
        var adminExist =
            await _adminRepository.Table.FirstOrDefaultAsync(a => a.Id == id && !a.IsDeleted);
        if (adminExist is null)
        {
            return Json(new { success = false, message = Translate.invalid_admin_id });
        }

        // This is a soft delete: the row stays, flagged and timestamped. Members still lists such
        // rows because it reads the table unfiltered.
        adminExist.IsDeleted = true;
        adminExist.DeletedAtUtc = DateTime.UtcNow;
        try
        {
            await _adminRepository.UpdateAsync(adminExist);
            return Json(new { success = true, message = "عملیات با موفقیت انجام شد!" });
        }
        catch (DbUpdateConcurrencyException ex)
        {
            return Json(new { success = false, message = $"خطایی رخ داده است. با پشتیبانی تماس بگیرید.{ex.Message}" });
        }
    }

    #endregion
}
