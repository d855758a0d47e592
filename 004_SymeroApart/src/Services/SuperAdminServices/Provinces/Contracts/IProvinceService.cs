using Symero.Apart.Services.SuperAdminServices.Provinces.Models;

namespace Symero.Apart.Services.SuperAdminServices.Provinces.Contracts;

/// <summary>
/// Read access to provinces and to the cities that belong to one province.
/// </summary>
public interface IProvinceService
{
    #region [- Methods -]

    Task<ProvinceGetProvincesServiceResponseModel> GetProvincesAsync(CancellationToken cancellationToken);
    Task<ProvinceGetCitiesByProvinceIdServiceResponseModel> GetCitiesByProvinceIdAsync(Guid id, CancellationToken cancellationToken);

    #endregion
}
