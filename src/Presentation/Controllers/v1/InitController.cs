/*
 * Builds the startup payload a client app fetches, mixing app-wide data with data for the
 * signed-in user. It reads the app version and update message from the first Init row. For the
 * current user it gathers two kinds of addresses: buildings they manage, found through a join, and
 * their own saved addresses. These are merged into one list. It also counts their unpaid payments
 * and service factors not marked deleted, and checks for an active worker record. Each lookup is a
 * separate read, and the results go into one string-keyed dictionary returned as the response.
 */
using Asp.Versioning;
using Common;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Worker;
using WebFramework.Api;
using Symero.Apart.Domain.Init;

namespace Symero.Apart.Presentation.Controllers.v1;

/// <summary>
/// Open to anonymous callers through AllowAnonymous on the action; the primary-constructor
/// repositories are copied into fields.
/// </summary>
[ApiVersion("1")]
public class InitController(
        IRepository<Init> initRepository ,
        IRepository<User> userRepository,
        IRepository<Workers> workerRepository,
        IRepository<BuildingManager> buildingManagerRepository,
        IRepository<Symero.Apart.Domain.Building.Building> buildingRepository,
        IRepository<UserPayment> userPaymentRepository,
        IRepository<AspNetUserAddress> aspNetUserAddressRepository,
        IRepository<ServiceFactor> serviceFactorRepository) : BaseController
{

	private readonly IRepository<ServiceFactor> _serviceFactorRepository = serviceFactorRepository;
	private readonly IRepository<Workers> _workerRepository = workerRepository;
	private readonly IRepository<UserPayment> _userPaymentRepository = userPaymentRepository;
	private readonly IRepository<Symero.Apart.Domain.Building.Building> _buildingRepository = buildingRepository;
	private readonly IRepository<BuildingManager> _buildingManagerRepository = buildingManagerRepository;
	private readonly IRepository<Init> _initRepository = initRepository;


	private readonly IRepository<User>  _userRepository = userRepository;
	private readonly IRepository<AspNetUserAddress>  _aspNetUserAddressRepository = aspNetUserAddressRepository;

	[HttpGet]
	[AllowAnonymous]
	public async Task<ActionResult> GetInitAsync(CancellationToken cancellationToken)
	{
		// Null or unmatched for a caller without a valid sign-in, which leads to the empty user
		// below.
		var userId = User.Identity.GetUserId();
		// A caller without sign-in matches no user row and gets an empty user, whose id matches no
		// rows below. The id is compared as a string because GetUserId returns the string form.
		var user = await _userRepository.Table.FirstOrDefaultAsync(p => p.Id.ToString() == userId, cancellationToken) ?? new User();
		// No ordering is applied, so with several Init rows which one is read is not fixed. With
		// none, dataInit is null and both fields are sent as null.
		var dataInit = await _initRepository.TableNoTracking
			.Select(
				x => new
				{
					x.AppVersion,
					x.UpdateMessage
				}
			).FirstOrDefaultAsync(cancellationToken);

		// Each non-deleted manager row is joined to its building. AddressId and BuildingId both
		// carry the building id, so building entries always have a non-empty BuildingId.
		var buildingAddress = await _buildingManagerRepository.TableNoTracking
								   .Where(p => p.UserId == user.Id)
								   .Where(p => p.IsDeleted == false)
								   .Join(
									   _buildingRepository.TableNoTracking,
									   manager => manager.BuildingId,
									   building => building.Id,
									   (manager, building) => new
									   {
										   AddressId = building.Id.ToString(),
										   BuildingId = building.Id.ToString(),
										   BuildingTitle = building.Name,
										   BuildingAddress = building.Address,
										   BuildingProvince = building.ProvinceId,
										   BuildingCity = building.CityId,
										   BuildingGeolocation = building.GeoLocation
									   })
								   .ToListAsync();

		// BuildingId is an empty string here, which is how a client can tell a personal address
		// from a managed building. The shape matches the building projection so the two lists can
		// be concatenated.
		var userAddresses = await _aspNetUserAddressRepository.TableNoTracking
								   .Where(p => p.UserId == user.Id)
								   .Where(p => p.IsDeleted == false)
								   .Select(
									   p =>
										   new
										   {
											   AddressId = p.Id.ToString(),
											   BuildingId = "",
											   BuildingTitle = p.AddressName,
											   BuildingAddress = p.Address,
											   BuildingProvince = p.ProvinceId,
											   BuildingCity = p.CityId,
											   BuildingGeolocation = p.GeoLocation
										   }
								   )
								   .ToListAsync();

		// Concatenation happens in memory, with building entries first. For example, two managed
		// buildings and one saved address give three entries, and only the last has an empty
		// BuildingId.
		var mergedAddresses = buildingAddress.Select(b => new { b.AddressId, b.BuildingId,  b.BuildingTitle, b.BuildingAddress,  b.BuildingProvince,   b.BuildingCity,  b.BuildingGeolocation })
								  .Concat(userAddresses.Select(b => new { b.AddressId, b.BuildingId, b.BuildingTitle, b.BuildingAddress, b.BuildingProvince, b.BuildingCity, b.BuildingGeolocation }))
								  .ToList();

		var countUnpaid = await _userPaymentRepository.TableNoTracking
						  .Where(p => p.UserId == user.Id && p.IsPaid == false)
						  .CountAsync();

		var isWorker = false;
		// Only rows with Status 1 that are not deleted count. isWorker becomes true if any such
		// row exists for the user.
		var activeWorker = await _workerRepository.TableNoTracking.Where(p=> p.Status == 1 && p.IsDeleted == false).Where(p => p.UserId == user.Id)
						   .FirstOrDefaultAsync();
		if (activeWorker != null)
			isWorker = true;

		var countFactor = await _serviceFactorRepository.TableNoTracking.Where(p=>p.IsDeleted != true)
							   .Where(p => p.UserId == user.Id)
							   .CountAsync();


		// nameof makes the JSON keys "buildingAddress", "countUnpaid" and "countFactor", so
		// renaming those locals changes the response contract.
		Dictionary<string, object> result = new()
		{
			{ "appVersion", dataInit?.AppVersion },
			{ "updateMessage", dataInit?.UpdateMessage },
			{ nameof(buildingAddress), mergedAddresses },
			{ nameof(countUnpaid), countUnpaid },
			{ "workerValidate", isWorker },
			{ nameof(countFactor), countFactor }
		};
		// Anonymous callers still get 200, with an empty address list, zero counts and
		// workerValidate false.
		return Ok(result);
	}
}
