/*
 * Contract for super-admin dashboard reads: two last-week queries with no filters, and four list
 * queries returning their own response models. Every method accepts a cancellation token.
 */
using Gridify;
using Symero.Apart.Services.SuperAdminServices.Dashboard.Models;
using Symero.Apart.Services.SuperAdminServices.Payment.Models;

namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Contracts;

public interface IDashboardService
{
    Task<DashboardGetLastWeekBuildingsServiceResponseModel> GetLastWeekBuildingsAsync(CancellationToken cancellationToken);
    Task<DashboardGetLastWeekUsersServiceResponseModel> GetLastWeekUsersAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the other list queries, filters and paging come as separate arguments instead of a
    /// GridifyQuery. The ids are nullable, and paging defaults to a page size of 10 at offset 0.
    /// </summary>
    Task<DashboardGetUsersServiceResponseModel> GetUsersAsync(CancellationToken cancellationToken, string LastName, string FirstName, string NationalCode, Guid? ProvinceId, Guid? CityId, int? userId, Guid? BuildingId, int pageSize = 10, int pageoffset = 0);
    Task<DashboardGetBuildingsServiceResponseModel> GetBuildingsAsync(GridifyQuery query, CancellationToken cancellationToken);
    Task<DashboardGetUsersWithBuildingServiceResponseModel> GetUsersWithBuildingAsync(GridifyQuery query, CancellationToken cancellationToken);
    Task<DashboardUnitsServiceResponseModel> GetUnitsAsync(GridifyQuery query,CancellationToken cancellationToken);
}
