/*
 * Serves read-only payment listings for the signed-in caller, split into a personal view and a
 * managed-building view. Each action turns the identity's user id string into a user row, then
 * runs an untracked UserPayment query that filters on paid state, payment source or transfer link.
 * It returns the matches newest first with 200 OK. The building actions first collect the ids of
 * buildings the caller manages from non-deleted BuildingManager rows, then match payments against
 * that list. Actions share only the injected repositories and need no call order.
 */
using Asp.Versioning;
using Common;
using Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Symero.Apart.Domain.Payments;
using WebFramework.Api;

namespace Symero.Apart.Presentation.Controllers.v1;

/// <summary>
/// Each action repeats the same caller lookup, so every endpoint stands alone and can be changed
/// without affecting the others.
/// </summary>
[ApiVersion("1")]
public class ManagerAccountantController : BaseController
{
    /// <summary>
    /// Read through the tracked Table only to find the caller's row, whose Id then scopes payments
    /// or manager assignments.
    /// </summary>
    private readonly IRepository<User> _userRepository;
    private readonly IRepository<Symero.Apart.Domain.Building.Building> _buildingRepository;
    /// <summary>
    /// Supplies the building ids a caller manages; assignment rows flagged IsDeleted are ignored by
    /// every building action.
    /// </summary>
    private readonly IRepository<Symero.Apart.Domain.Building.BuildingManager> _buildingManagerRepository;
    /// <summary>
    /// Queried through TableNoTracking, so the returned payment graphs are read-only snapshots for
    /// serialization.
    /// </summary>
    private readonly IRepository<Symero.Apart.Domain.Payments.UserPayment> _userPaymentRepository;

    public ManagerAccountantController(IRepository<Entities.User> userRepository,
        IRepository<Symero.Apart.Domain.Building.Building> buildingRepository,
        IRepository<Symero.Apart.Domain.Building.BuildingManager> buildingManagerRepository,
        IRepository<Symero.Apart.Domain.Payments.UserPayment> userPaymentRepository)
    {
        _userRepository = userRepository;
        _buildingRepository = buildingRepository;
        _buildingManagerRepository = buildingManagerRepository;
        _userPaymentRepository = userPaymentRepository;
    }
    #region User
    /// <summary>
    /// Lists the caller's own paid building payments, leaving out rows linked to a transfer
    /// payment.
    /// </summary>
    [HttpGet("User/Deposits")]
    public virtual async Task<ActionResult> GetForUserDepositsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        // FirstAsync throws when no row matches, so an identity without a user row fails the
        // request rather than returning an empty list. The match compares Id.ToString() with the
        // claim string, so both must share one format.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        var userPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .Include(p => p.ExtraCost)
            .Include(p => p.Unit)
            .Where(p => p.UserId == user.Id && p.IsPaid == true &&
            p.BuildingId != null && p.TransferPaymentId == null)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync();

        // When nothing matches, this returns an empty JSON array rather than NotFound.
        return Ok(userPayments);
    }

    /// <summary>
    /// Lists the caller's unpaid payments that carry a building id, with the same navigations as
    /// deposits.
    /// </summary>
    [HttpGet("User/Debts")]
    public virtual async Task<ActionResult> GetForUserDebtsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // Unlike deposits, debts keep rows with a TransferPaymentId, whereas the building debts
        // query excludes them. Soft-deleted rows drop out of both through the payments' query filter.
        var userPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .Include(p => p.ExtraCost)
            .Include(p => p.Unit)
            .Where(p => p.UserId == user.Id && p.IsPaid == false &&
            p.BuildingId != null)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync();


        return Ok(userPayments);
    }

    /// <summary>
    /// Lists paid wallet purchases and transfers with their Order and TransferPayment, unlike the
    /// building-oriented includes above. These rows need no BuildingId.
    /// </summary>
    [HttpGet("User/Transactions")]
    public virtual async Task<ActionResult> GetForUserTransactionsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();


        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // Transactions are wallet purchases (Android) and transfers (WalletTransfer).
        // Unlike deposits, TransferPaymentId is not filtered here.
        var userPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.Order)
            .Include(p => p.TransferPayment)
            .Where(p => p.UserId == user.Id && p.IsPaid == true &&
            (p.UserPaymentSource == UserPaymentSource.Android ||
            p.UserPaymentSource == UserPaymentSource.WalletTransfer))
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync();


        return Ok(userPayments);
    }
    #endregion


    #region Building
    /// <summary>
    /// Returns paid, non-transfer payments for every building the caller manages, regardless of
    /// which user each payment belongs to.
    /// </summary>
    [HttpGet("Building/Deposits")]
    public virtual async Task<ActionResult> GetForBuildingDepositsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // A caller with two assignment rows for one building gets that id twice, which Contains
        // tolerates. Null building ids are dropped before the list is used in SQL.
        var managedBuildingIds = await _buildingManagerRepository
            .TableNoTracking
            .Where(p=> p.UserId == user.Id && p.IsDeleted == false)
            .Select(bm => bm.BuildingId)
            .Where(id => id != null)
            .ToListAsync();
        
        // BuildingId.Value is translated to SQL inside Contains rather than run in memory, so
        // payments with a null BuildingId are excluded instead of throwing. An empty
        // managedBuildingIds list yields an empty result.
        var userPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .Include(p => p.ExtraCost)
            .Include(p => p.Unit)
            .Include(p => p.CustomBuildingUnitsChargeInfo)
            .Where(p => managedBuildingIds.Contains(p.BuildingId.Value) && 
            p.IsDeleted == false &&
            p.IsPaid == true &&
            p.building != null &&
            p.TransferPaymentId == null)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync();

        return Ok(userPayments);
    }

    /// <summary>
    /// Mirrors building deposits but with IsPaid false. For example, a manager of buildings 3 and 7
    /// gets every unpaid, non-transfer, non-deleted payment on either building, newest first.
    /// </summary>
    [HttpGet("Building/Debts")]
    public virtual async Task<ActionResult> GetForBuildingDebtsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        var managedBuildingIds = await _buildingManagerRepository
            .TableNoTracking
            .Where(p => p.UserId == user.Id && p.IsDeleted == false)
            .Select(bm => bm.BuildingId)
            .Where(id => id != null)
            .ToListAsync();

        // CustomBuildingUnitsChargeInfo is included here and in building deposits but not in the
        // user debts query.
        var userPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.building)
            .Include(p => p.BuildingChargeInfo)
            .Include(p => p.ExtraCost)
            .Include(p => p.Unit)
            .Include(p => p.CustomBuildingUnitsChargeInfo)
            .Where(p => managedBuildingIds.Contains(p.BuildingId.Value) &&
            p.IsPaid == false &&
            p.building != null &&
            p.IsDeleted == false &&
            p.TransferPaymentId == null)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync();


        return Ok(userPayments);
    }

    [HttpGet("Building/Transactions")]
    public virtual async Task<ActionResult> GetForBuildingTransactionsAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();

        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId);

        // This is the same manager lookup as the other building actions, rebuilt per request
        // rather than cached.
        var managedBuildingIds = await _buildingManagerRepository
            .TableNoTracking
            .Where(p => p.UserId == user.Id && p.IsDeleted == false)
            .Select(bm => bm.BuildingId)
            .Where(id => id != null)
            .ToListAsync();

        // Building transactions match only WalletTransfer, a narrower set than the user
        // transactions endpoint. They still require a loaded building and a row not soft-deleted.
        var userPayments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.building)
            .Include(p => p.TransferPayment)
            .Where(p => managedBuildingIds.Contains(p.BuildingId.Value) &&
            p.IsPaid == true &&
            p.building != null &&
            p.IsDeleted == false &&
            p.UserPaymentSource == UserPaymentSource.WalletTransfer)
            .OrderByDescending(p => p.CreatedAtUtc)
            .ToListAsync();


        // Rows come with their building and the linked TransferPayment; an empty managed list
        // gives an empty array.
        return Ok(userPayments);
    }
    #endregion
}
