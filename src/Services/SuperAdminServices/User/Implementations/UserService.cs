/*
 * Lists users for a super-admin view. Gridify applies the caller's query to the untracked user
 * table, and each entity on the returned page is copied field by field into a response row. Count
 * is the Gridify total, not the size of the page.
 */
using Gridify;
using Gridify.EntityFramework;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Services.SuperAdminServices.User.Contracts;
using Symero.Apart.Services.SuperAdminServices.User.Models;

namespace Symero.Apart.Services.SuperAdminServices.User.Implementations;

public class UserService : IUserService, Common.IScopedDependency
{
    private readonly IRepository<Entities.User> _userRepository;

    public UserService(IRepository<Entities.User> userRepository)
    {
        _userRepository = userRepository;
    }

    public async Task<UserGetUserServiceResponseModel> GetUsersAsync(GridifyQuery query, CancellationToken cancellationToken)
    {
        // GridifyAsync applies the query's filter, ordering and paging, and returns the matching
        // count together with one page of entities, read without change tracking.
        var users = await _userRepository.TableNoTracking.GridifyAsync(query, cancellationToken);
        var result = new UserGetUserServiceResponseModel()
        {
            Count = users.Count
        };

        // Copies only the listed fields, so any other entity data never reaches the response.
        foreach (var user in users.Data)
        {
            result.Data.Add(new()
            {
                BirthDateInUtc = user.BirthDateInUtc,
                CardNumber = user.CardNumber,
                CreatedAtUtc = user.CreatedAtUtc,
                FirstName = user.FirstName,
                Gender = user.Gender,
                IBan = user.IBan,
                IsActive = user.IsActive,
                Id = user.Id,
                LastName = user.LastName,
                NationalCode = user.NationalCode,
                ProfilePicture = user.ProfilePicture,
                UserName = user.UserName
            });
        }

        return result;
    }
}
