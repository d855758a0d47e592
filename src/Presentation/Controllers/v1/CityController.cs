/*
 * Read-only version 1 endpoints that return cities straight from the city repository without
 * change tracking, either all cities of one province or the city with a given id.
 */
using Asp.Versioning;
using WebFramework.Api;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class CityController : BaseController
    {
        private readonly IRepository<Entities.City> _cityRepository;
        public CityController(IRepository<Entities.City> cityRepository)
        {
            _cityRepository = cityRepository;
        }

        [HttpGet("province/{provinceId}")]
        public virtual async Task<ActionResult> GetProvinceCitiesAsync([FromRoute]Guid provinceId, CancellationToken cancellationToken)
        {
            // Only ProvinceId is filtered, so an unknown province id returns an empty list with
            // status 200 rather than an error.
            var res = await _cityRepository.TableNoTracking.Where(p => p.ProvinceId == provinceId).ToListAsync(cancellationToken);
            return Ok(res);        
        }

        [HttpGet("{id}")]
        public virtual async Task<ActionResult> GetAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            // The result is a list, not a single object: it is empty when the id is unknown and
            // otherwise holds the one matching city.
            var res = await _cityRepository.TableNoTracking.Where(p => p.Id == id).ToListAsync(cancellationToken);
            return Ok(res);
        }
    }
}
