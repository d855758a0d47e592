/*
 * Loads one user by id as a read-only query and copies its fields into a profile response model.
 * Missing users raise NotFoundException, and gender is stored as a number but returned as text.
 */
using Common;
using Common.Exceptions;
using Data.Repositories;
using Entities;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Services.SuperAdminServices.Profile.Contracts;
using Symero.Apart.Services.SuperAdminServices.Profile.Models;

namespace Symero.Apart.Services.SuperAdminServices.Profile.Implementations;

public class ProfileService : IProfileService, IScopedDependency
{
    #region [- Fields -]

    private readonly IRepository<User> _userRepository;

    #endregion

    #region [- Methods -]

    #region [- Ctor -]

    public ProfileService(IRepository<User> userRepository)
    {
        _userRepository = userRepository;
    }
    #endregion

    /// <summary>
    /// Builds the profile view for one user, using the user name as the mobile number.
    /// </summary>
    public async Task<ProfileGetUserProfileServiceResponseModel> GetUserProfileAsync(int id, CancellationToken cancellationToken)
    {
        // FirstOrDefaultAsync yields null when no row has this id, which the next check turns into
        // an error.
        var user = await _userRepository.TableNoTracking.Where(p => p.Id == id).FirstOrDefaultAsync(cancellationToken);
        // Callers never get a null or empty profile; an unknown id always ends in
        // NotFoundException with a translated message.
        if (user == null) throw new NotFoundException(Translate.user_not_found);
        // Only Gender 1 maps to the first label; any other value, including 0, maps to the second.
        return new ProfileGetUserProfileServiceResponseModel()
        {
            FirstName = user.FirstName,
            LastName = user.LastName,
            BirthDate = user.BirthDateInUtc,
            CardNumber = user.CardNumber,
            Gender = user.Gender == 1 ? "مرد" : "زن",
            IBan = user.IBan,
            Mobile = user.UserName,
            NationalCode = user.NationalCode
        };
    }

    #endregion
}
