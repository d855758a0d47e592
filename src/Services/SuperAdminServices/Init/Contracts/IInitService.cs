/*
 * Contract for reading and upserting init data; both operations return the same
 * GetInitApiResponseModel type.
 */
using Symero.Apart.Services.SuperAdminServices.Init.Models;

namespace Symero.Apart.Services.SuperAdminServices.Init.Contracts;

public interface IInitService
{
    Task<GetInitApiResponseModel> GetInitAsync(CancellationToken cancellationToken);
    Task<GetInitApiResponseModel> UpsertInitAsync(UpsertInitDto dto, CancellationToken cancellationToken);
}
