/*
 * Super-admin contract for unit contracts: one lookup by an int user id, and a listing driven by a
 * GridifyQuery.
 */
using Symero.Apart.Services.SuperAdminServices.UnitContract.Models;
using Gridify;

namespace Symero.Apart.Services.SuperAdminServices.Contract.Contracts
{
    public interface IUnitContractService
    {
        Task<UnitContractGetUnitContractByUserIdServiceResponseModel> GetUnitContractByUserIdAsync(int id, CancellationToken cancellationToken);
        Task<UnitContractGetUnitContractServiceResponseModel> GetUnitContractAsync(GridifyQuery query, CancellationToken cancellationToken);
    }
}
