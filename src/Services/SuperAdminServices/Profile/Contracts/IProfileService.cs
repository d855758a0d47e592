/*
 * Contract for fetching a single user's profile by integer user id.
 */
using Symero.Apart.Services.SuperAdminServices.Profile.Models;

namespace Symero.Apart.Services.SuperAdminServices.Profile.Contracts;
public interface IProfileService
{
    Task<ProfileGetUserProfileServiceResponseModel> GetUserProfileAsync(int id, CancellationToken cancellationToken);
}
