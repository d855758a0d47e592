/*
 * Serves super-admin building reads: a single building's profile, the history of manager changes,
 * and the cost history of user payments. Every query is read-only and runs without tracking. The
 * two history queries bypass global query filters and let a GridifyQuery filter, sort and page
 * them. The rows are then reshaped into flat response models.
 */
using Common;
using Gridify;
using Gridify.EntityFramework;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Translation;
using Symero.Apart.Services.SuperAdminServices.Building.Contracts;
using Symero.Apart.Services.SuperAdminServices.Building.Models;
using Common.Exceptions;
using Symero.Apart.Services.SuperAdminServices.UserPayment.Models;

namespace Symero.Apart.Services.SuperAdminServices.Building.Implementations;

public class BuildingService : IBuildingService, IScopedDependency
{
    private readonly IRepository<Domain.Building.Building> _buildingRepository;
    private readonly IRepository<Domain.Payments.UserPayment> _userPaymentRepository;
    private readonly IRepository<BuildingManager> _buildingManagerRepository;
    public BuildingService(IRepository<Domain.Building.Building> buildingRepository,
                           IRepository<Domain.Payments.UserPayment> userPaymentRepository,
                           IRepository<BuildingManager> buildingManagerRepository)
    {
        _buildingRepository = buildingRepository;
        _userPaymentRepository = userPaymentRepository;
        _buildingManagerRepository = buildingManagerRepository;
    }

    /// <summary>
    /// Loads the building with its units and both kinds of charge info, and throws BadRequest if no
    /// building has that id.
    /// </summary>
    public async Task<BuildingGetBuildingProfileServiceResponseModel> GetBuildingProfileAsync(Guid id, CancellationToken cancellationToken)
    {
        Domain.Building.Building building = await _buildingRepository.TableNoTracking.Include(p => p.Units).Include(p => p.BuildingChargeInfos).Include(p => p.CustomBuildingUnitsChargeInfos).Where(p => p.Id == id).FirstOrDefaultAsync();

        if (building == null) throw new BadRequestException("شماره ساختمان معتبر نمی باشد");
        // Sums the Amount of every unpaid payment for the building; with no unpaid payments the
        // sum is 0.
        decimal totalDebts = await _userPaymentRepository.TableNoTracking.Where(p => p.building.Id == building.Id && p.IsPaid == false).SumAsync(p => p.Amount);
        // Stays empty when the building has no charge info of either kind.
        string chargeShareType = string.Empty;
        // A building with any custom unit charge gets the fixed label; otherwise its building charge
        // info gives the share type.
        if (building.CustomBuildingUnitsChargeInfos.Any())
        {
            chargeShareType = "CustomBuildingUnitsCharge";

        }
        else if (building.BuildingChargeInfos.Any())
        {
            // Uses the last loaded charge info.
            chargeShareType = building.BuildingChargeInfos.Last().ChargeShareType.ToString();
        }


        return new BuildingGetBuildingProfileServiceResponseModel
        {
            Id = id,
            Address = building.Address,
            ConstrationYear = building.ConstrationYear,
            CreatedAtUtc = building.CreatedAtUtc,
            DisplayId = building.DisplayId,
            HasElevator = building.HasElevator,
            Name = building.Name,
            UnitsCount = building.UnitsCount,
            Location = building.Location,
            HasLobby = building.HasLobby,
            Direction = building.Direction,
            HasRamp = building.HasRamp,
            RealUnitsCount = building.Units.Count(),
            TotalDebts = totalDebts,
            ChargeShareType = chargeShareType
        };
    }
    /// <summary>
    /// IgnoreQueryFilters brings in manager rows that the global filters would otherwise hide, and
    /// Gridify applies the query's filter, ordering and paging. ChangesCount takes the count
    /// Gridify reports, not the number of entries built here.
    /// </summary>
    public async Task<BuildingGetManagerChangesHistoriesServiceResponseModel> GetManagerChangesHistoriesAsync(GridifyQuery query, CancellationToken cancellationToken)
    {
        var res = await _buildingManagerRepository.TableNoTracking.IgnoreQueryFilters().Include(p=>p.User).GridifyAsync(query, cancellationToken);

        var model = new BuildingGetManagerChangesHistoriesServiceResponseModel();
        model.ChangesCount = res.Count;
        for (int i = 0; i < res.Data.Count(); i++)
        {
            // Each pass re-sorts the page by CreatedAtUtc and pairs the i-th manager with the next
            // one, whose start ends the current term. For managers A (Jan), B (Mar) and C (Jun),
            // the terms are Jan–Mar, Mar–Jun and Jun–open. Pairing happens only within the current
            // page.
            var manager = res.Data.OrderBy(p => p.CreatedAtUtc).Skip(i).FirstOrDefault();
            var nextManager = res.Data.OrderBy(p => p.CreatedAtUtc).Skip(i + 1)?.FirstOrDefault();

            model.Changes.Add(new BuildingGetManagerChangesHistoriesServiceResponseModel.ManagerChange
            {
                FirstName = manager.User.FirstName,
                LastName = manager.User.LastName,
                UserId = manager.User.Id,
                StartAtUtc = manager.CreatedAtUtc,
                FinishAtUtc = nextManager?.CreatedAtUtc
            });

        }
        return model;
    }

    /// <summary>
    /// Lists user payments across buildings while ignoring query filters. A building-charge payment
    /// gives one row per linked cost type; any other payment gives one row labelled by whichever
    /// related entity is set.
    /// </summary>
    public async Task<BuildingGetCostHistoriesServiceResponseModel> GetCostHistoriesAsync(GridifyQuery query, CancellationToken cancellationToken)
    {
        // Managers are included in CreatedAtUtc order, so LastOrDefault below picks the most
        // recently created manager.
        var res = await _userPaymentRepository.TableNoTracking.IgnoreQueryFilters()
            .Include(p => p.building).ThenInclude(p => p.Managers.OrderBy(m => m.CreatedAtUtc)).ThenInclude(p => p.User)
            .Include(p => p.ExtraCost)
            .Include(p => p.BuildingChargeInfo).ThenInclude(p => p.CostTypeBuildingCharge).ThenInclude(p => p.CostType)
            .Include(p => p.CustomBuildingUnitsChargeInfo)
            .Include(p => p.ResidentCostForUnit)
            .Include(p => p.Unit)
            .GridifyAsync(query, cancellationToken);

        var model = new BuildingGetCostHistoriesServiceResponseModel();
        // CostCount counts payments, not rows: one payment with two linked cost types adds two
        // rows but counts once.
        model.CostCount = res.Count;
        foreach (var item in res.Data)
        {
            // Remains empty when a payment has none of the related charge or cost entities.
            string? costType = string.Empty;
            if (item.BuildingChargeInfo != null)
            {
                foreach (var costTypeLink in item.BuildingChargeInfo.CostTypeBuildingCharge)
                {
                    model.Costs.Add(new BuildingGetCostHistoriesServiceResponseModel.Cost
                    {

                        Amount = item.Amount,
                        BuildingId = item.BuildingId,
                        BuildingName = item.building?.Name,
                        ManagerFirstName = item.building?.Managers.LastOrDefault()?.User.FirstName,
                        ManagerLastName = item.building?.Managers.LastOrDefault()?.User.LastName,
                        CreatedAtUtc = item.CreatedAtUtc,
                        UnitId = item.UnitId.GetValueOrDefault(),
                        UnitName = item.Unit?.Name,
                        CostType = costTypeLink.CostType.Title
                    });
                }
                // Skips the general row, so a building-charge payment appears only once per cost
                // type; one with no linked cost types produces no row at all.
                continue;
            }
            else if (item.CustomBuildingUnitsChargeInfo != null)
            {
                // The checks run in order, so custom unit charge takes precedence over extra cost,
                // and extra cost over resident cost.
                costType = "CustomBuildingUnitsChargeInfo";

            }
            else if (item.ExtraCost != null)
            {
                costType = "ExtraCost";
            }
            else if (item.ResidentCostForUnit != null)
            {
                costType = "ResidentCostForUnit";
            }

            // UnitId becomes Guid.Empty for payments without a unit.
            model.Costs.Add(new BuildingGetCostHistoriesServiceResponseModel.Cost
            {

                Amount = item.Amount,
                BuildingId = item.BuildingId,
                BuildingName = item.building?.Name,
                ManagerFirstName = item.building?.Managers.LastOrDefault()?.User.FirstName,
                ManagerLastName = item.building?.Managers.LastOrDefault()?.User.LastName,
                CreatedAtUtc = item.CreatedAtUtc,
                UnitId = item.UnitId.GetValueOrDefault(),
                UnitName = item.Unit?.Name,
                CostType = costType
            });

        }


        return model;
    }

}
