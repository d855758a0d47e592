/*
 * Lists one page of units for administrators: Gridify applies the query's filter, sort and paging
 * in the database, and each loaded unit is flattened with its building's name and features and its
 * owner's name and user name.
 */
using Gridify;
using Gridify.EntityFramework;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Services.SuperAdminServices.Unit.Contracts;
using Symero.Apart.Services.SuperAdminServices.Unit.Models;

namespace Symero.Apart.Services.SuperAdminServices.Unit.Implementations;

public class UnitService : IUnitService, Common.IScopedDependency
{
    /// <summary>
    /// Read only through TableNoTracking, so the returned units are not tracked for changes.
    /// </summary>
    private readonly IRepository<Domain.Building.Unit> _unitRepository;

    public UnitService(IRepository<Domain.Building.Unit> unitRepository)
    {
        _unitRepository = unitRepository;
    }

    public async Task<UnitGetUnitsServiceResponseModel> GetUnitsAsync([FromQuery] GridifyQuery query, CancellationToken cancellationToken)
    {
        // Building and owners with their users are included because the mapping reads all of them
        // in memory.
        var units = await _unitRepository.TableNoTracking
            .Include(p => p.Building)
            .Include(p => p.Owners)
            .ThenInclude(p => p.User)
            .GridifyAsync(query, cancellationToken);

        // Count is Gridify's total for the whole filtered set, so it can exceed the number of rows
        // on this page.
        var result = new UnitGetUnitsServiceResponseModel()
        {
            Count = units.Count
        };

        // Owner fields come from the last owner in the loaded order; a unit with no owners leaves
        // all three null, and the phone number is read from the user's UserName.
        foreach (var unit in units.Data)
        {
            // Building must be loaded; a unit without one throws on the name lookup.
            result.Units.Add(new()
            {
                BuildingId = unit.BuildingId,
                BuildingName = unit.Building.Name,
                CreatedAtUtc = unit.CreatedAtUtc,
                Id = unit.Id,
                Meterage = unit.Meterage,
                Name = unit.Name,
                OwnerFirstName = unit.Owners.LastOrDefault()?.User.FirstName,
                OwnerLastName = unit.Owners.LastOrDefault()?.User.LastName,
                Floor = unit.Floor,
                HasElevator = unit.Building.HasElevator,
                HasLobby = unit.Building.HasLobby,
                HasParking = unit.HasParking,
                OwnerPhoneNumber = unit.Owners.LastOrDefault()?.User.UserName,
            });
        }

        return result;
    }
}
