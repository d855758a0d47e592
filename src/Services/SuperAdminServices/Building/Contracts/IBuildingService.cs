/*
 * Super-admin contract for building reads: a profile looked up by building id, plus manager change
 * and cost histories whose filtering, ordering and paging are driven by a GridifyQuery.
 */
using Symero.Apart.Services.SuperAdminServices.Building.Models;
using Symero.Apart.Services.SuperAdminServices.UserPayment.Models;
using Gridify;

namespace Symero.Apart.Services.SuperAdminServices.Building.Contracts
{
    public interface IBuildingService
    {
        Task<BuildingGetBuildingProfileServiceResponseModel> GetBuildingProfileAsync(Guid id, CancellationToken cancellationToken);
        Task<BuildingGetManagerChangesHistoriesServiceResponseModel> GetManagerChangesHistoriesAsync(GridifyQuery query, CancellationToken cancellationToken);
        Task<BuildingGetCostHistoriesServiceResponseModel> GetCostHistoriesAsync(GridifyQuery query, CancellationToken cancellationToken);
    }
}
