/*
 * Lists the internal payments linked to one user, one Gridify page at a time. The single method
 * loads internal payments together with their parent payment and that payment's building, unit and
 * charge records in one no-tracking query. It applies the Gridify filter, sort and paging, then
 * maps each row to a flat response item whose title names the kind of charge paid. The repository
 * is injected through the constructor, and the service keeps no other state.
 */
using Common;
using Data.Repositories;
using Gridify;
using Gridify.EntityFramework;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain;
using Symero.Apart.Services.SuperAdminServices.Payment.Contracts;
using Symero.Apart.Services.SuperAdminServices.Payment.Models;

namespace Symero.Apart.Services.SuperAdminServices.Payment.Implementations;

public class PaymentService : IPaymentService, IScopedDependency
{
    #region [- Fields -]

    private readonly IRepository<InternalPayment> _internalPaymentRepository;

    #endregion

    #region [- Methods -]

    #region [- Ctor -]

    public PaymentService(IRepository<InternalPayment> internalPaymentRepository)
    {
        _internalPaymentRepository = internalPaymentRepository;
    }

    #endregion

    public async Task<PaymentGetUserPaymentsByUserIdServiceResponseModel> GetUserPaymentsByUserIdAsync([FromQuery] int id, [FromQuery] GridifyQuery gridifyQuery, CancellationToken cancellationToken)
    {
        // Each repeated Include(p => p.Payment) goes back to the parent payment so the following
        // ThenInclude can load another of its navigations. The user filter uses the parent
        // payment's UserId, and GridifyAsync returns the total matching count along with one page
        // of rows.
        var payments = await _internalPaymentRepository.TableNoTracking.DefaultIfEmpty()
            .Include(p => p.Payment)
            .ThenInclude(p => p.building)
            .Include(p => p.Payment)
            .ThenInclude(p => p.Unit)
            .Include(p => p.Payment)
            .ThenInclude(p => p.CustomBuildingUnitsChargeInfo)
            .Include(p => p.Payment)
            .ThenInclude(p => p.ExtraCost)
            .Include(p => p.Payment)
            .ThenInclude(p => p.ResidentCostForUnit)
            .Where(p => p.Payment.UserId == id)
            .GridifyAsync(gridifyQuery, cancellationToken);

        var result = new PaymentGetUserPaymentsByUserIdServiceResponseModel();
        // PaymentCount is the total across all pages, so it can be larger than the number of items
        // added below.
        result.PaymentCount = payments.Count;

        foreach (var payment in payments.Data)
        {
            var title = string.Empty;
            // The first branch that matches sets the title, so a payment with both a building
            // charge id and an extra cost gets BuildingCharge, and the title stays empty when no
            // branch matches. The building charge case is tested by its id because that navigation
            // is not loaded.
            if (payment.Payment.BuildingChargeInfoId != null)
                title = "BuildingCharge";
            else if (payment.Payment.CustomBuildingUnitsChargeInfo != null)
                title = "CustomBuildingUnitsCharg";
            else if (payment.Payment.ExtraCost != null)
                title = "ExtraCost";
            else if (payment.Payment.ResidentCostForUnit != null)
                title = "ResidentCostForUnit";

            // Building and unit names use null-conditional access, so a payment without them
            // yields null names. IsSuccess comes from the verification flag, and the payment time
            // is when the internal payment record was created.
            result.Payments.Add(new PaymentGetUserPaymentsByUserIdServiceResponseModel.Payment
            {
                Title = title,
                Amount = payment.Payment.Amount,
                BuildingName = payment.Payment.building?.Name,
                UnitName = payment.Payment.Unit?.Name,
                IsSuccess = payment.IsVerified,
                PaymentAtUtc = payment.CreatedAtUtc,
                TransactionCode = payment.TransactionCode
            });
        }

        return result;
    }

    #endregion
}
