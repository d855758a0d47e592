/*
 * Exposes version-1 HTTP endpoints that let the signed-in user list the buildings they manage and
 * list, create, edit and soft-delete their saved addresses. Each action first resolves the current
 * user from the identity's user id, then reads and writes through the injected repositories.
 * Update and delete accept a route id that may name either one of the caller's addresses or a
 * building the caller manages, and they check addresses first. Update and delete timestamps come
 * from the Tehran time zone held in a field.
 */
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Presentation.Models.Users;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class UserAccountantController : BaseController
{
    /// <summary>
    /// Looked up once in the constructor; the update and delete stamps convert UtcNow into this
    /// zone, so those columns receive Tehran local time.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IUserRepository _userRepository;
    private readonly IRepository<Building> _buildingRepository;
    private readonly IRepository<Entities.Province> _provinceRepository;
    private readonly IRepository<Entities.City> _cityRepository;
    private readonly IRepository<AspNetUserAddress> _userAddressRepository;
    private readonly IRepository<ServiceFactor> _serviceFactorRepository;

    public UserAccountantController(IUserRepository userRepository,
        IRepository<Entities.Province> provinceRepository,
        IRepository<Entities.City> cityRepository,
        IRepository<AspNetUserAddress> userAddressRepository,
        IRepository<Building> buildingRepository, IRepository<ServiceFactor> serviceFactorRepository)
    {
        _userRepository = userRepository;
        _buildingRepository = buildingRepository;
        _provinceRepository = provinceRepository;
        _cityRepository = cityRepository;
        _userAddressRepository = userAddressRepository;
        _serviceFactorRepository = serviceFactorRepository;
        // FindSystemTimeZoneById throws TimeZoneNotFoundException when the host has no zone with
        // this id, so building the controller would fail.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }


    [HttpGet]
    public virtual async Task<ActionResult> GetAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        // FirstAsync throws when no user row matches, so an identity without a stored user ends
        // the request with an exception; ids are compared as strings.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // Every building is loaded untracked with its managers, charge infos and extra costs, and
        // the filtering to the caller happens in memory below.
        var allBuildings = await _buildingRepository.TableNoTracking.Include(p => p.Managers)
            .Include(p => p.BuildingChargeInfos).Include(p => p.ExtraCosts)
            .ToListAsync(cancellationToken);
        var ownedBuildings = new List<Building>();
        foreach (var item in allBuildings)
        {
            // A building is kept if any of its managers has the caller's id, so a building with
            // several managers including the caller is added once.
            if (item.Managers.Any(p => p.UserId.ToString()==userId))
            {
                ownedBuildings.Add(item);
            }
        }

        return Ok(ownedBuildings);
    }

    [HttpGet("address")]
    public virtual async Task<ActionResult> GetUserAddressAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        // Only the caller's addresses that are not soft-deleted are returned; an empty list gives
        // 200 with an empty array.
        var userAddress = await _userAddressRepository.TableNoTracking.Where(p => p.UserId == user.Id && p.IsDeleted == false).ToListAsync(cancellationToken);

        return Ok(userAddress);
    }

    
    [HttpPost("address")]
    public virtual async Task<ActionResult> CreateAddressAsync(UserAddressModel model,
        CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);
        var province = await _provinceRepository.Table.FirstOrDefaultAsync(p => p.Id == model.ProvinceId);
        if (province == null)
        {
            // The province is checked before the city because the city lookup depends on the found
            // province id.
            throw new BadRequestException(Translate.invalid_province);
        }

        // The city must belong to the chosen province: an existing city id from another province
        // still fails here with invalid_city.
        var city = await _cityRepository.Table.FirstOrDefaultAsync(
            p => p.Id == model.CityId && p.ProvinceId == province.Id);
        if (city == null)
        {
            throw new BadRequestException(Translate.invalid_city);
        }

        await _userAddressRepository.AddAsync(new AspNetUserAddress()
        {
            UserId = user.Id,
            AddressName = model.AddressName,
            Address = model.Address,
            GeoLocation = model.GeoLocation,
            ProvinceId = model.ProvinceId,
            CityId = model.CityId
        }, cancellationToken);
        // Success returns 200 with no body, so the new address id is not sent back.
        return Ok();
    }

    [HttpPut("address/{id}")]
    public async Task<ActionResult> UpdateAddressAsync([FromRoute] Guid id, UserAddressModel model,
        CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        var province = await _provinceRepository.Table.FirstOrDefaultAsync(p => p.Id == model.ProvinceId);
        if (province == null)
        {
            throw new BadRequestException(Translate.invalid_province_id);
        }

        var city = await _cityRepository.Table.FirstOrDefaultAsync(
            p => p.Id == model.CityId && p.ProvinceId == province.Id);
        if (city == null)
        {
            throw new BadRequestException(Translate.invalid_city_id);
        }

        // The id is first matched against the caller's own addresses; there is no IsDeleted
        // filter, so a soft-deleted address can still be edited here.
        var userAddress =
            await _userAddressRepository.Table.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id);

        if (userAddress != null)
        {
             userAddress.Address = model.Address;
             userAddress.AddressName = model.AddressName;
             userAddress.ProvinceId = model.ProvinceId;
             userAddress.CityId = model.CityId;
             // Each write stamps the time at the moment of the request.
             userAddress.UpdatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
             userAddress.GeoLocation = model.GeoLocation;
             await _userAddressRepository.UpdateAsync(userAddress, cancellationToken);
            return Ok(userAddress);
        }

        // When no address matches, the same id is tried as a building the caller manages;
        // AddressName then becomes the building's Name.
        var building = await _buildingRepository.Table.FirstOrDefaultAsync(
            p => p.Id == id && p.Managers.Any(m => m.UserId.ToString() == userId));
        if (building != null)
        {
            building.Address = model.Address;
            building.Name = model.AddressName;
            building.ProvinceId = model.ProvinceId;
            building.CityId = model.CityId;
            building.UpdatedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            building.GeoLocation = model.GeoLocation;
            await _buildingRepository.UpdateAsync(building, cancellationToken);
            return Ok(building);
        }

        // Reached only when the id is neither the caller's address nor a building they manage.
        throw new BadRequestException(Translate.invalid_address_id);
    }

    [HttpDelete("address/{id}")]
    public async Task<ActionResult> DeleteAddressAsync([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        var userAddress =
            await _userAddressRepository.Table.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id);

        if (userAddress != null)
        {
            // Any service factor that references this address blocks deletion, with one or many
            // counting the same.
            var serviceFactorsUsingAddress = await _serviceFactorRepository.Table
                .Where(p => p.AddressId == id)
                .ToListAsync();
            if (serviceFactorsUsingAddress.Count > 0)
            {
                throw new BadRequestException("به علت ثبت سرویس امکان حذف نیست");
            }
            // Deletion is soft: the row stays and is flagged, which hides it from
            // GetUserAddressAsync.
            userAddress.IsDeleted = true;
            userAddress.DeletedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            await _userAddressRepository.UpdateAsync(userAddress, cancellationToken);
            return Ok(userAddress);
        }

        var building = await _buildingRepository.Table.FirstOrDefaultAsync(
            p => p.Id == id && p.Managers.Any(m => m.UserId.ToString() == userId));
        if (building != null)
        {
            // Buildings are guarded the same way, through service factors whose BuildingId equals
            // the route id.
            var serviceFactorsUsingBuilding = await _serviceFactorRepository.Table
                .Where(p => p.BuildingId == id)
                .ToListAsync();
            if (serviceFactorsUsingBuilding.Count > 0)
            {
                throw new BadRequestException("به علت ثبت سرویس امکان حذف نیست");
            }
            // The building is flagged rather than removed, and the updated entity is returned.
            building.IsDeleted = true;
            building.DeletedAtUtc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            await _buildingRepository.UpdateAsync(building, cancellationToken);
            return Ok(building);
        }

        // As in the update action, an id matching neither kind of record is reported as an invalid
        // address id.
        throw new BadRequestException(Translate.invalid_address_id);
    }
    
}
