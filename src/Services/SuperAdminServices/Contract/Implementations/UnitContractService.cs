/*
 * Reads unit contracts for a super-admin view in two shapes: every contract on units where a given
 * user is an owner or resident, and a filtered, sorted and paged list of all contracts through
 * Gridify. Both methods read without change tracking and load each unit's owners and residents
 * with their users. They flatten the first owner and first resident into flat response rows. The
 * methods share only the injected repositories, so they can be called in any order.
 */
using Gridify;
using Gridify.EntityFramework;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Services.SuperAdminServices.Contract.Contracts;
using Symero.Apart.Services.SuperAdminServices.UnitContract.Models;

namespace Symero.Apart.Services.SuperAdminServices.Contract.Implementations;

public class UnitContractService : IUnitContractService, IScopedDependency
{
    private readonly IRepository<Domain.Building.UnitContract> _unitContractRepository;
    private readonly IRepository<Domain.Building.Unit> _unitRepository;

    public UnitContractService(IRepository<Domain.Building.UnitContract> unitContractRepository, IRepository<Domain.Building.Unit> unitRepository)
    {
        _unitContractRepository = unitContractRepository;
        _unitRepository = unitRepository;
    }

    /// <summary>
    /// Returns at most one contract per unit that the user owns or lives in. The count is taken
    /// from the built list, so it equals the number of matched units that have a contract.
    /// </summary>
    public async Task<UnitContractGetUnitContractByUserIdServiceResponseModel> GetUnitContractByUserIdAsync(int id,
        CancellationToken cancellationToken)

    {
        // The query runs over units, so a user who is both owner and resident of the same unit
        // still yields that unit once.
        var units = await _unitRepository
            .TableNoTracking
            .Include(p => p.Owners).ThenInclude(p => p.User)
            .Include(p => p.Residents).ThenInclude(p => p.User)
            .Where(p => p.Residents.Any(p => p.UserId == id) || p.Owners.Any(p => p.UserId == id))
            .ToListAsync(cancellationToken);

        var returnModel = new UnitContractGetUnitContractByUserIdServiceResponseModel();

        foreach (var unit in units)
        {
            // Runs one query per unit and takes whichever matching contract comes first, with no
            // ordering applied. Units without a contract add no row.
            var contract = await _unitContractRepository
                .TableNoTracking
                .FirstOrDefaultAsync(p => p.UnitId == unit.Id, cancellationToken);

            if (contract is not null)
            {
                // Only the first owner and first resident are used. C# string concatenation treats
                // null as empty, so a unit with no owners gets an OwnerFullName of a single space
                // " ", while OwnerNationalCode stays null.
                returnModel.Contracts.Add(new UnitContractGetUnitContractByUserIdServiceResponseModel.UnitContract()
                {
                    OwnerFullName = unit.Owners.FirstOrDefault()?.User.FirstName + " " + unit.Owners.FirstOrDefault()?.User.LastName,
                    OwnerNationalCode = unit.Owners.FirstOrDefault()?.User.NationalCode,
                    ResidentFullName = unit.Residents.FirstOrDefault()?.User.FirstName + " " + unit.Residents.FirstOrDefault()?.User.LastName,
                    ResidentNationalCode = unit.Residents.FirstOrDefault()?.User.NationalCode,
                    ContractFinishDateAtUtc = contract.ContractFinishDateAtUtc,
                    ContractStartDateAtUtc = contract.ContractStartDateAtUtc,
                    RentPaymentInToman = contract.RentPaymentInToman,
                    StayPaymentInToman = contract.StayPaymentInToman
                });
            }
        }

        returnModel.ContractsCount = returnModel.Contracts.Count;
        return returnModel;
    }

    /// <summary>
    /// Gridify applies the query's filter, ordering and paging in the database query. The result's
    /// Data holds only the requested page, and Count is the total number of matching contracts.
    /// </summary>
    public async Task<UnitContractGetUnitContractServiceResponseModel> GetUnitContractAsync(GridifyQuery query,
        CancellationToken cancellationToken)
    {
        var paging = await _unitContractRepository.TableNoTracking
            .Include(p => p.Unit).ThenInclude(p => p.Building)
            .Include(p => p.Unit).ThenInclude(p => p.Owners).ThenInclude(p => p.User)
            .Include(p => p.Unit).ThenInclude(p => p.Residents).ThenInclude(p => p.User)
            .GridifyAsync(query, cancellationToken);


        var returnModel = new UnitContractGetUnitContractServiceResponseModel();

        foreach (var contract in paging.Data)
        {
            // OwnerId and ResidentId fall back to 0 when the unit has no owner or resident. The
            // phone number fields are filled from the user's UserName.
            returnModel.Data.Add(new UnitContractGetUnitContractServiceResponseModel.UnitContract()
            {
                OwnerFirstName = contract.Unit.Owners.FirstOrDefault()?.User.FirstName,
                OwnerLastName = contract.Unit.Owners.FirstOrDefault()?.User.LastName,
                OwnerId = contract.Unit.Owners.FirstOrDefault()?.UserId ?? 0,
                OwnerPhoneNumber = contract.Unit.Owners.FirstOrDefault()?.User.UserName,
                OwnerNationalCode = contract.Unit.Owners.FirstOrDefault()?.User.NationalCode,
                ResidentId = contract.Unit.Residents.FirstOrDefault()?.UserId ?? 0,
                ResidentFirstName = contract.Unit.Residents.FirstOrDefault()?.User.FirstName,
                ResidentLastName = contract.Unit.Residents.FirstOrDefault()?.User.LastName,
                ResidentPhoneNumber = contract.Unit.Residents.FirstOrDefault()?.User.UserName,
                ResidentNationalCode = contract.Unit.Residents.FirstOrDefault()?.User.NationalCode,
                ContractFinishDateAtUtc = contract.ContractFinishDateAtUtc,
                ContractStartDateAtUtc = contract.ContractStartDateAtUtc,
                RentPaymentInToman = contract.RentPaymentInToman,
                StayPaymentInToman = contract.StayPaymentInToman,
                UnitId = contract.UnitId,
                UnitName = contract.Unit.Name,
                BuildingId = contract.Unit.BuildingId,
                BuildingName = contract.Unit.Building.Name
            });
        }


        // Count is the total across all pages, so with 25 matching contracts and a page size of 10
        // it is 25 while Data holds 10 rows.
        returnModel.Count = paging.Count;


        return returnModel;
    }
}
