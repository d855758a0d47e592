/*
 * Builds the super-admin dashboard figures from no-tracking reads of buildings, users, units and
 * unpaid user payments. Two methods count records created on each of the last seven UTC days. The
 * others list units, buildings or managers, with paging done either by Gridify from a query or by
 * hand with skip and take. Each listed row gets its own extra query that sums the unpaid payment
 * amounts. The only state is the injected repositories, so the methods share no data and can be
 * called in any order.
 */
using System;
using Microsoft.AspNetCore.Identity;
using System.Linq.Expressions;
using Gridify;
using Symero.Apart.Services.SuperAdminServices.Dashboard.Contracts;
using Symero.Apart.Services.SuperAdminServices.Dashboard.Models;
using Symero.Apart.Services.SuperAdminServices.Payment.Models;
using Symero.Apart.Domain.Building;
using Data.Repositories;
using Common;
using Gridify.EntityFramework;
using Symero.Apart.Domain.Payments;
using Microsoft.EntityFrameworkCore;
using Entities;
namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Implementations
{
    /// <summary>
    /// Holds only the five repositories set in the constructor, so every call starts from fresh
    /// database reads.
    /// </summary>
    public class DashboardService : IDashboardService, IScopedDependency
    {
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Unit> _unitRepository;
        private readonly IRepository<UserPayment> _userPaymentRepository;
        private readonly IRepository<City> _cityRepository;
        public DashboardService(IRepository<Building> buildingRepository, IRepository<User> userRepository, IRepository<Unit> unitRepository, IRepository<UserPayment> userPaymentRepository, IRepository<City> cityRepository)
        {
            _buildingRepository = buildingRepository;
            _userRepository = userRepository;
            _unitRepository = unitRepository;
            _userPaymentRepository = userPaymentRepository;
            _cityRepository = cityRepository;
        }

        /// <summary>
        /// Suppose today is day D. The filter keeps dates after D-7, which is D-6 through D, and
        /// the loop fills exactly those seven days. Days with no rows still get an entry with a
        /// count of 0.
        /// </summary>
        public async Task<DashboardGetLastWeekBuildingsServiceResponseModel> GetLastWeekBuildingsAsync(CancellationToken cancellationToken)
        {
            // Rows of the last seven days are loaded by date, and the loop below then counts them
            // per day.
            var buildings = await _buildingRepository.TableNoTracking.Where(p => p.CreatedAtUtc.Date > DateTime.UtcNow.AddDays(-7).Date).ToListAsync(cancellationToken);

            var result = new DashboardGetLastWeekBuildingsServiceResponseModel();

            // i runs 0, -1, ... -6, giving seven buckets with today first. For example, i = -2
            // counts the rows whose date matches the day two days before now.
            for (int i = 0; i >-7; i--)
            {
                // The key is the current UTC time shifted by i days, so it carries today's time of
                // day. The count compares date parts only. DateTime.UtcNow is read again for each
                // key and each comparison.
                result.Buildings.Add(DateTime.UtcNow.AddDays(i), buildings.Count(p => p.CreatedAtUtc.Date == DateTime.UtcNow.AddDays(i).Date));
            }

            return result;
        }

        /// <summary>
        /// Returns seven entries even when no users exist, each with a count of 0.
        /// </summary>
        public async Task<DashboardGetLastWeekUsersServiceResponseModel> GetLastWeekUsersAsync(CancellationToken cancellationToken)
        {
            // This uses the same seven-day window and seven-bucket loop as
            // GetLastWeekBuildingsAsync, applied to users.
            var users = await _userRepository.TableNoTracking.Where(p => p.CreatedAtUtc.Date > DateTime.UtcNow.AddDays(-7).Date).ToListAsync(cancellationToken);

            var result = new DashboardGetLastWeekUsersServiceResponseModel();

            for (int i = 0; i > -7; i--)
            {
                result.Users.Add(DateTime.UtcNow.AddDays(i), users.Count(p => p.CreatedAtUtc.Date == DateTime.UtcNow.AddDays(i).Date));
            }

            return result;
        }

        /// <summary>
        /// Returns one row per city, not per user. pageSize and pageoffset apply to those city rows
        /// after all matching units have been loaded into memory.
        /// </summary>
        public async Task<DashboardGetUsersServiceResponseModel> GetUsersAsync(CancellationToken cancellationToken, string? lastName, string? firstName, string? nationalCode, Guid? provinceId, Guid? cityId, int? userId, Guid? buildingId, int pageSize = 10, int pageoffset = 0)
        {

            // The filters run in the database. For the first three filters, a null or
            // whitespace-only lastName, firstName or nationalCode turns that filter off. A match
            // counts when any owner or resident of any unit in the same building has the value, so
            // the returned unit itself need not hold that person.
            var units = await _unitRepository.TableNoTracking
                .Include(p => p.Building)
                .ThenInclude(p => p.City)
                .Include(p => p.Building)
                .ThenInclude(p => p.Province)
                .Include(p => p.Residents)
                .ThenInclude(p => p.User)
                .Include(p => p.Owners)
                .ThenInclude(p => p.User)
                .Where(p => lastName == null || lastName.Trim() == string.Empty || p.Building.Units.Any(p => p.Owners.Any(p => p.User.LastName == lastName)) || p.Building.Units.Any(p => p.Residents.Any(p => p.User.LastName == lastName)))
                .Where(p => firstName == null || firstName.Trim() == string.Empty || p.Building.Units.Any(p => p.Owners.Any(p => p.User.FirstName == firstName)) || p.Building.Units.Any(p => p.Residents.Any(p => p.User.FirstName == firstName)))
                .Where(p => nationalCode == null || nationalCode.Trim() == string.Empty || p.Building.Units.Any(p => p.Owners.Any(p => p.User.NationalCode == nationalCode)) || p.Building.Units.Any(p => p.Residents.Any(p => p.User.NationalCode == nationalCode)))
                .Where(p => lastName == null || lastName.Trim() != string.Empty || p.Building.Units.Any(p => p.Owners.Any(p => p.User.LastName == lastName)))
                .Where(p => firstName == null || firstName.Trim() != string.Empty || p.Building.Units.Any(p => p.Owners.Any(p => p.User.FirstName == firstName)))
                .Where(p => userId == null || (p.Building.Units.Any(p => p.Owners.Any(p => p.User.Id == userId))))
                .Where(p => nationalCode == null || nationalCode.Trim() != string.Empty || p.Building.Units.Any(p => p.Owners.Any(p => p.User.NationalCode == nationalCode)))
                .Where(p => provinceId == null || p.Building.ProvinceId == provinceId)
                .Where(p => cityId == null || p.Building.CityId == cityId).ToListAsync(cancellationToken);


            var result = new DashboardGetUsersServiceResponseModel();

            // Units are folded into one entry per city. The first unit seen in a city creates the
            // entry, and each later unit in that city adds to it.
            foreach (var unit in units)
            {

                // The lookup compares against the included City's Id, while new entries store
                // Building.CityId. These agree because City is loaded through that foreign key.
                if (result.Users.Any(p => p.CityId == unit.Building.City.Id))
                {
                    // A synchronous Sum query runs for every unit and counts only payments with
                    // IsPaid false. For example, two units in one city with unpaid totals of 100
                    // and 50 give one entry with debts of 150 and a unit count of 2.
                    result.Users.Where(p => p.CityId == unit.Building.City.Id).FirstOrDefault().UaserTotalDebts +=
                        _userPaymentRepository.TableNoTracking.Where(p => p.UnitId == unit.Id && p.IsPaid == false)
                        .Sum(p => p.Amount);
                    result.Users.Where(p => p.CityId == unit.Building.City.Id).FirstOrDefault().UserUnitCount++;
                    continue;
                }

                // A unit without owners leaves owner null.
                var owner = unit.Owners.LastOrDefault()?.User;

                // Id and the name fields come from the first unit seen in the city. The names come
                // from the last resident in that unit's loaded Residents list and stay null when
                // the unit has no residents.
                result.Users.Add(new()
                {
                    Id = unit.Id,
                    City = unit.Building.City.Name,
                    CityId = unit.Building.CityId,
                    Province = unit.Building.Province.Name,
                    UserUnitCount = 1,
                    UaserTotalDebts = _userPaymentRepository.TableNoTracking.Where(p => p.UnitId == unit.Id && p.IsPaid == false)
                        .Sum(p => p.Amount),
                    FirstName = unit.Residents.LastOrDefault()?.User?.FirstName,
                    LastName = unit.Residents.LastOrDefault()?.User?.LastName
                });


            }

            // Taken before paging, so it is the number of distinct cities matched, not the size of
            // the returned page.
            result.TotalUsersCount = result.Users.Count();

            // pageoffset counts entries, not pages. With pageSize 10 and pageoffset 20, entries 21
            // through 30 are returned, and fewer or none if the list is shorter.
            result.Users = result.Users.Skip(pageoffset).Take(pageSize).ToList();

            return result;
        }

        /// <summary>
        /// Gridify applies the filtering, ordering and paging in the query to buildings, with
        /// managers, province and city included.
        /// </summary>
        public async Task<DashboardGetUsersWithBuildingServiceResponseModel> GetUsersWithBuildingAsync(GridifyQuery query, CancellationToken cancellationToken)
        {

            var buildings = await _buildingRepository.TableNoTracking
                .Include(p => p.Managers).ThenInclude(p => p.User).Include(p => p.Province).Include(p => p.City).GridifyAsync(query, cancellationToken);

            var result = new DashboardGetUsersWithBuildingServiceResponseModel();

            // Gridify's Count is the total number of matching buildings before paging, while Data
            // holds only the current page.
            result.Count = buildings.Count;

            // The debt queries are awaited one after another, so a page of n buildings costs n
            // extra round trips.
            foreach (var building in buildings.Data)
            {
                // A building without a manager leaves the manager fields null. Debts are summed for
                // the last manager user with one query per building.
                result.Data.Add(new()
                {
                    BuildingId = building.Id,
                    BuildingName = building.Name,
                    City = building.City.Name,
                    CityId = building.CityId,
                    ProviceId = building.ProvinceId,
                    Province = building.Province.Name,
                    UserName = building.Managers.LastOrDefault()?.User.UserName,
                    FirstName = building.Managers.LastOrDefault()?.User.FirstName,
                    LastName = building.Managers.LastOrDefault()?.User.LastName,
                    TotalDebts = await _userPaymentRepository.TableNoTracking.Where(p => p.UserId == building.Managers.Select(m => m.UserId).LastOrDefault() && p.IsPaid == false).SumAsync(p => p.Amount, cancellationToken)
                });
            }

            return result;
        }

        /// <summary>
        /// Lists one page of buildings with their unit count, location, latest manager and the
        /// unpaid total across all their units.
        /// </summary>
        public async Task<DashboardGetBuildingsServiceResponseModel> GetBuildingsAsync(GridifyQuery query, CancellationToken cancellationToken)
        {

            var buildings = await _buildingRepository.TableNoTracking
                .Include(p => p.Units)
                .Include(p => p.Province)
                .Include(p => p.City)
                .Include(p => p.Managers).ThenInclude(p => p.User).GridifyAsync(query);

            var result = new DashboardGetBuildingsServiceResponseModel();

            // This is the total number of matching buildings, not the number on this page.
            result.TotalBuildingsCount = buildings.Count;

            foreach (var building in buildings.Data)
            {
                // The manager is the one with the highest Id, not the last in loaded order as in
                // GetUsersWithBuildingAsync. Debts cover every unpaid payment whose unit belongs
                // to this building.
                result.Buildings.Add(new()
                {
                    Id = building.Id,
                    Name = building.Name,
                    UnitsCount = building.Units.Count(),
                    Province = building.Province.Name,
                    City = building.City.Name,
                    ManagerContactNumber = building.Managers.OrderBy(p => p.Id).LastOrDefault()?.User.UserName,
                    UnitsTotalDebts =
                        await _userPaymentRepository.TableNoTracking.Where(p => p.Unit.Building.Id == building.Id && p.IsPaid == false).SumAsync(p => p.Amount)
                });
            }

            return result;
        }

        /// <summary>
        /// Building is included once for each ThenInclude path, so province, city and managers with
        /// their users all load in one query.
        /// </summary>
        public async Task<DashboardUnitsServiceResponseModel> GetUnitsAsync(GridifyQuery query, CancellationToken cancellationToken)
        {
            // A unit without a building manager, owner or resident leaves that field null.
            var units = await _unitRepository.TableNoTracking.Include(p => p.Building).ThenInclude(p => p.Province).Include(p => p.Building).ThenInclude(p => p.City)
                .Include(p => p.Building).ThenInclude(p => p.Managers).ThenInclude(p => p.User).Include(p => p.Owners).ThenInclude(p => p.User).Include(p => p.Residents).ThenInclude(p => p.User).GridifyAsync(query, cancellationToken);

            var result = new DashboardUnitsServiceResponseModel();

            // This is the total number of matching units before Gridify's paging.
            result.Count = units.Count;

            foreach (var unit in units.Data)
            {
                // The debt sum is limited to this unit's unpaid payments and honours the
                // cancellation token. OwnerId and ResidentId come from the last entry in each
                // loaded collection, not from an ordered one.
                result.Data.Add(new()
                {
                    Name = unit.Name,
                    Province = unit.Building.Province.Name,
                    City = unit.Building.City.Name,
                    ManagerContactNumber = unit.Building.Managers.OrderBy(p => p.Id).LastOrDefault()?.User.UserName,
                    UnitsTotalDebts = await _userPaymentRepository.TableNoTracking.Where(p => p.UnitId == unit.Id && p.IsPaid == false).SumAsync(p => p.Amount, cancellationToken),
                    BuildingName = unit.Building.Name,
                    OwnerId = unit.Owners.LastOrDefault()?.UserId,
                    ResidentId = unit.Residents.LastOrDefault()?.UserId,
                    Id = unit.Id

                });
            }

            return result;
        }
    }
}
