using Symero.Apart.Services.SuperAdminServices.UnitContract.Models;
using Gridify;

namespace Symero.Apart.Services.SuperAdminServices.Contract.Contracts
{
    /// <summary>
    /// One lookup by int user id, plus a list driven by a GridifyQuery.
    /// </summary>
    public interface IUnitContractService
    {
        Task<UnitContractGetUnitContractByUserIdServiceReponseModel> GetUnitContractByUserIdAsync(int id, CancellationToken cancellationToken);
        Task<UnitContractGetUnitContractServiceReponseModel> GetUnitContractAsync(GridifyQuery query, CancellationToken cancellationToken);
    }
}
