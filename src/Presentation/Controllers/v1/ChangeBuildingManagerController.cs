/*
 * Hands management of a building from one user to another in two steps. The POST endpoint lets a
 * current manager name a new mobile number; it creates an account for that number if none exists,
 * records a pending ChangeBuildingManager with a one-time code, and texts the code. The PUT
 * endpoint lets the named recipient submit that code; it swaps the building's manager record and
 * marks the transfer used. The two endpoints share only the ChangeBuildingManager rows, so the
 * POST must run before the PUT.
 */
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Base;
using Symero.Apart.Presentation.Models.ChangeBuildingManager;
using Common;
using Common.Exceptions;
using Asp.Versioning;
using Symero.Apart.Domain.Translation;
using Microsoft.AspNetCore.Mvc;
using Symero.Apart.Services.Services.ShortMessageService;
using Entities;
using Microsoft.AspNetCore.Identity;
using WebFramework.Api;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Utilities.Utilities;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class ChangeBuildingManagerController
    : BaseController
{
    /// <summary>
    /// Tehran time zone, resolved once in the constructor and used to stamp the users, manager
    /// records and codes created here.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<ChangeBuildingManager> _changeBuildingManagerRepository;
    private readonly UserManager<User> _userManager;
    private readonly ISmsSender _smsSender;
    private readonly IRepository<BuildingManager> _buildingManagerRepository;

    public ChangeBuildingManagerController(IRepository<User> userRepository,
        IRepository<Building> buildingRepository, 
        IRepository<ChangeBuildingManager> changeBuildingManagerRepository,
        UserManager<User> userManager,
        ISmsSender smsSender, 
        IRepository<BuildingManager> buildingManagerRepository)
    {
        _userRepository = userRepository;
        _buildingRepository = buildingRepository;
        _changeBuildingManagerRepository = changeBuildingManagerRepository;
        _userManager = userManager;
        _smsSender = smsSender;
        _buildingManagerRepository = buildingManagerRepository;
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    [HttpPost("SetAnotherUserAsManager")]
    public virtual async Task<ActionResult> SetAnotherUserAsBuildingManagerAsync(ChangeBuildingManagerSetAnotherUserAsBuildingManagerApiRequestModel model
        , CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // The building must exist and the caller must be one of its managers, otherwise
        // invalid_building is thrown.
        var building = await _buildingRepository.Table.FirstOrDefaultAsync(p => p.Id == model.BuildingId && p.Managers.Any(m => m.UserId.ToString() == userId));
        if (building is null)
            throw new BadRequestException(Translate.invalid_building);
        
        // Any transfer for this building that is neither cancelled nor used blocks a new one, so a
        // building has at most one pending transfer.
        var pendingTransfer = await _changeBuildingManagerRepository.TableNoTracking.Where(p => p.BuildingId == building.Id &&
                                                                                      p.IsCancelled == false && p.IsUsed == false).FirstOrDefaultAsync(cancellationToken);
        if (pendingTransfer is not null)
            throw new BadRequestException(Translate.create_transfer_code_building);

        // The number must be 14 characters and start with 0098, as in 00989121234567 (4 + 10
        // characters).
        if (!model.NewUserMobileNumber.StartsWith("0098") || model.NewUserMobileNumber.Length != 14)
            throw new BadRequestException(Translate.invalid_new_owner);

        var now = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(now, _iranTimeZone);

        // Accounts are keyed by mobile number as UserName, so an existing user receives the
        // transfer instead of a duplicate account.
        var newManagerUser = await _userManager.FindByNameAsync(model.NewUserMobileNumber);
        if (newManagerUser is null)
        {
            // A new account gets a generated password, so the transfer record and the SMS have a
            // real user to point to.
            newManagerUser = new User
            {
                OtpCreatedAtUtc = iranTime,
                Gender = 1,
                UserName = model.NewUserMobileNumber,
                CreatedAtUtc = iranTime
            };

            var result = _userManager.CreateAsync(newManagerUser, UnitController.GenerateStrongPassword()).GetAwaiter().GetResult();
            if (!result.Succeeded)
                throw new BadRequestException(Translate.invalid_new_owner);
            // The account is read back after creation, so the record and SMS below use the stored
            // user.
            newManagerUser = await _userManager.FindByNameAsync(model.NewUserMobileNumber);
        }

        // The code is "B-" followed by a number from RandomGenerator.Generate(100000, 999999), for
        // example B-482913.
        var otp = $"B-{RandomGenerator.Generate(100000, 999999)}";
            
        // This record is what the PUT endpoint looks up by code.
        await _changeBuildingManagerRepository.AddAsync(new ChangeBuildingManager
        {
            IsCancelled = false,
            Building = building,
            CurrentOwnerUser = user,
            IsUsed = false,
            NewOwnerUser = newManagerUser,
            Otp = otp
        }, cancellationToken);
            
        // The message text is filled in with the building name and the code.
        var msg = string.Format(Translate.login_manager_new_code, building.Name, otp);
        await _smsSender.SendAsync(newManagerUser.Id, "transferManager", newManagerUser.UserName, msg, building.Id.ToString());

        return Ok();
    }

    [HttpPut("PutNewUserAsManager")]
    public virtual async Task<ActionResult> GetNewUserAsBuildingManagerAsync(ChangeBuildingManagerGetNewUserAsBuildingManagerApiRequestModel model,
        CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(now, _iranTimeZone);

        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // The match requires the code, a pending state, and that the caller is the named new
        // owner, so a code works only for its recipient.
        var changeBuildingManager = await _changeBuildingManagerRepository.Table
            .FirstOrDefaultAsync(p => p.Otp == model.Otp &&
                                      p.IsCancelled == false && p.IsUsed == false && p.NewOwnerUserId == user.Id);
        if (changeBuildingManager is null)
            throw new BadRequestException(Translate.invalid_id);

        var building = await _buildingRepository.Table.FirstOrDefaultAsync(p => p.Id == changeBuildingManager.BuildingId);
        // The first non-deleted manager record of the building is removed and replaced by one for
        // the caller.
        var oldBuildingManager = await _buildingManagerRepository.Table.Where(p => p.BuildingId == building.Id && !p.IsDeleted).FirstOrDefaultAsync();

        await _buildingManagerRepository.DeleteAsync(oldBuildingManager, cancellationToken);

        await _buildingManagerRepository.AddAsync( new BuildingManager
        {
            User = user,
            Building = building,
            CreatedAtUtc = iranTime
        });

        // Marking the transfer used stops the code from matching again and frees the building for
        // a new transfer.
        changeBuildingManager.IsUsed = true;
        await _changeBuildingManagerRepository.UpdateAsync(changeBuildingManager);

        return Ok();
    }
}
