/*
 * Soft-deletes a building for the admin panel or for one of its managers, and refuses while the
 * building still has unpaid payments or any units. It loads the building with its managers, checks
 * access, runs both checks, then marks the building and a manager row deleted. Last, it removes
 * the rows of units, charges, extra costs, notifications and payments tied to the building. Each
 * repository call saves at once, so these steps are committed one by one.
 */
using Common;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.EndUser.Services.Building.Contracts;

namespace Symero.Apart.Presentation.EndUser.Services.Building.Implementations;

/// <summary>
/// The IScopedDependency marker gives this service one instance per scope.
/// </summary>
public class BuildingService : IBuildingService, IScopedDependency
{
    /// <summary>
    /// Deletion stamps are written in Tehran local time, not UTC.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone;
    private readonly IRepository<Domain.Building.Building> _buildingRepository;
    private readonly IRepository<BuildingManager> _buildingManagerRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<Domain.Building.Unit> _unitRepository;
    private readonly IRepository<Domain.Charge.BuildingChargeInfo> _buildingChargeInfoRepository;
    private readonly IRepository<Domain.ExtraCost.ExtraCost> _extraCostRepository;
    private readonly IRepository<Domain.Notification.Notification> _notificationRepository;

    public BuildingService(IRepository<Domain.Building.Building> buildingRepository,
        IRepository<BuildingManager> buildingManagerRepository,
        IRepository<UserPayment> userPaymentRepository,
        IRepository<Domain.Building.Unit> unitRepository,
        IRepository<Domain.Charge.BuildingChargeInfo> buildingChargeInfoRepository,
        IRepository<Domain.ExtraCost.ExtraCost> extraCostRepository,
        IRepository<Domain.Notification.Notification> notificationRepository)
    {
        _buildingRepository = buildingRepository;
        _buildingManagerRepository = buildingManagerRepository;
        _userPaymentRepository = userPaymentRepository;
        _unitRepository = unitRepository;
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _extraCostRepository = extraCostRepository;
        _notificationRepository = notificationRepository;
        // The IANA id must be known to the host, or FindSystemTimeZoneById throws and the service
        // can't be built.
        _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    }

    public async Task DeleteBuildingAsync(Guid id, string managerUserId, CancellationToken cancellationToken)
    {
        DateTime iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
        var building = await _buildingRepository.Table.Include(p => p.Managers).FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        // A null managerUserId skips the manager check. Otherwise the ids are compared as text, so
        // UserId 42 matches "42". A missing building and one the user doesn't manage give the same
        // error.
        if (building == null || (managerUserId != null && !building.Managers.Any(p => p.UserId.ToString() == managerUserId)))
        {
            throw new BadRequestException(Translate.invalid_building);
        }

        // Table keeps the query filter, so soft-deleted payments don't block the delete.
        var unpaidUserPayments = await _userPaymentRepository.Table.Where(p => p.BuildingId == id && p.IsPaid == false).ToListAsync();

        if (unpaidUserPayments.Count > 0)
        {
            throw new BadRequestException(Translate.alert_remove_building_user_payment);
        }

        var buildingUnits = await _unitRepository.Table.Where(p => p.BuildingId == id).ToListAsync();

        if (buildingUnits.Count > 0)
        {
            throw new BadRequestException(Translate.alert_remove_building_unit_user_payment);
        }

        if (building != null)
        {
            // Only the first manager row found for the building is marked deleted.
            var buildingManager = await _buildingManagerRepository.Table.Where(p => p.BuildingId == id).FirstOrDefaultAsync(cancellationToken);
            building.IsDeleted = true;
            building.DeletedAtUtc = iranTime;

            buildingManager.IsDeleted = true;
            buildingManager.DeletedAtUtc = iranTime;

            // UpdateAsync saves right away, since saveNow defaults to true. The building stays
            // soft-deleted even if a removal below fails.
            await _buildingRepository.UpdateAsync(building, cancellationToken);
            await _buildingManagerRepository.UpdateAsync(buildingManager, cancellationToken);
        }


        await _unitRepository.DeleteRangeAsync(await _unitRepository.Table.Where(p => p.BuildingId == id).ToListAsync());
        // Deleting charge infos and extra costs cascades to the bills that reference them.
        await _buildingChargeInfoRepository.DeleteRangeAsync(await _buildingChargeInfoRepository.Table.Where(p => p.BuildingId == id).ToListAsync());
        await _extraCostRepository.DeleteRangeAsync(await _extraCostRepository.Table.Where(p => p.BuildingId == id).ToListAsync());
        await _notificationRepository.DeleteRangeAsync(await _notificationRepository.Table.Where(p => p.BuildingId == id).ToListAsync());
        // Unpaid payments were refused above, so this removes only the building's paid payments.
        await _userPaymentRepository.DeleteRangeAsync(await _userPaymentRepository.Table.Where(p => p.BuildingId == id).ToListAsync());
    }
}
