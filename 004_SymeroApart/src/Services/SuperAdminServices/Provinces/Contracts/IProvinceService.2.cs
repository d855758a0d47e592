using Symero.Apart.Services.SuperAdminServices.Provinces.Models;

namespace Symero.Apart.Services.SuperAdminServices.Provinces.Contracts;
/// <summary>
/// Provinces and their cities, mainly for filter lookups.
/// </summary>
public interface IProvinceService
{
    Task<ProvinceGetProvincesServiceResponseModel> GetProvincesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Cities are keyed by the Guid of their province.
    /// </summary>
    Task<ProvinceGetCitiesByProvinceIdServiceResponseModel> GetCitiesByProvinceIdAsync(Guid id, CancellationToken cancellationToken);
}
