/*
 * Contract for a user list shaped by a GridifyQuery's filter, sort and paging values.
 */
using Gridify;
using Symero.Apart.Services.SuperAdminServices.User.Models;

namespace Symero.Apart.Services.SuperAdminServices.User.Contracts;

public interface IUserService
{
    Task<UserGetUserServiceResponseModel> GetUsersAsync(GridifyQuery query,CancellationToken cancellationToken);
}
