/*
 * Reads provinces, and the cities that belong to one province, into response models that hold an
 * id and a name for each item. Each method runs two separate no-tracking queries, a count and then
 * the list, without paging. The count and the list length therefore match unless rows change
 * between the two queries. The two repositories are injected through the constructor and each is
 * used by only one method.
 */
using Common;
using Data.Repositories;
using Entities;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Services.SuperAdminServices.Provinces.Contracts;
using Symero.Apart.Services.SuperAdminServices.Provinces.Models;

namespace Symero.Apart.Services.SuperAdminServices.Provinces.Implementation
{
    public class ProvinceService : IProvinceService, IScopedDependency
    {
        #region [- Fields -]

        private readonly IRepository<Province> _provinceRepository;
        private readonly IRepository<City> _cityRepository;

        #endregion

        #region [- Methods -]

        #region [- Ctor -]
        public ProvinceService(IRepository<Province> provinceRepository, IRepository<City> cityRepository)
        {
            _provinceRepository = provinceRepository;
            _cityRepository = cityRepository;
        }

        #endregion

        public async Task<ProvinceGetProvincesServiceResponseModel> GetProvincesAsync(CancellationToken cancellationToken)
        {
            var result = new ProvinceGetProvincesServiceResponseModel();
            result.ProvincesCount = await _provinceRepository.TableNoTracking.CountAsync(cancellationToken);

            // Select reads only Id and Name. No ordering is applied, so items come back in
            // whatever order the database returns them.
            result.Provinces = await _provinceRepository.TableNoTracking.Select(p => new ProvinceGetProvincesServiceResponseModel.Province
            {
                Id = p.Id,
                Name = p.Name

            }).ToListAsync(cancellationToken);

            return result;
        }

        public async Task<ProvinceGetCitiesByProvinceIdServiceResponseModel> GetCitiesByProvinceIdAsync(Guid id, CancellationToken cancellationToken)
        {
            var result = new ProvinceGetCitiesByProvinceIdServiceResponseModel();
            // An unknown province id gives a count of zero and an empty Cities list, not an error.
            result.CitiesCount = await _cityRepository.TableNoTracking.Where(p => p.ProvinceId == id).CountAsync(cancellationToken);

            result.Cities = await _cityRepository.TableNoTracking.Where(p => p.ProvinceId == id).Select(p => new ProvinceGetCitiesByProvinceIdServiceResponseModel.City
            {
                Id = p.Id,
                Name = p.Name

            }).ToListAsync(cancellationToken);

            return result;
        }
        #endregion
    }
}
