using Symero.Apart.Services.SuperAdminServices.Provinces.Models;

namespace Symero.Apart.Services.SuperAdminServices.Provinces.Contracts;

/// <summary>
/// Read access to provinces and to the cities that belong to one province.
/// Provinces and their cities, mainly for filter lookups.
/// </summary>
public interface IProvinceService
{
    #region [- Methods -]

    Task<ProvinceGetProvincesServiceResponseModel> GetProvincesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Cities are keyed by the Guid of their province.
    /// </summary>
    Task<ProvinceGetCitiesByProvinceIdServiceResponseModel> GetCitiesByProvinceIdAsync(Guid id, CancellationToken cancellationToken);

    #endregion
}
