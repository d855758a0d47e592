/*
 * Lists user payments for a super-admin view. One Gridify query loads a page of payments together
 * with their user and building. Then, for each paid payment, a second query looks up a verified
 * internal payment to find its transaction code. The result has one row per payment and reports
 * the Gridify count as the total.
 */
using Gridify;
using Gridify.EntityFramework;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Services.SuperAdminServices.UserPayment.Contracts;
using Symero.Apart.Services.SuperAdminServices.UserPayment.Models;

namespace Symero.Apart.Services.SuperAdminServices.UserPayment.Implementations;

public class UserPaymentService : IUserPaymentService, Common.IScopedDependency
{
    private readonly IRepository<Domain.Payments.UserPayment> _userPaymentRepository;
    private readonly IRepository<InternalPayment> _internalPayments;

    public UserPaymentService(IRepository<Domain.Payments.UserPayment> userPaymentRepository, IRepository<InternalPayment> internalPayments)
    {
        _userPaymentRepository = userPaymentRepository;
        _internalPayments = internalPayments;
    }

    public async Task<UserPaymentGetUserPaymentsServiceResponseModel> GetUserPaymentsAsync(GridifyQuery query, CancellationToken cancellationToken)
    {
        // User and building are included so the full name and building name can be read without a
        // later lazy load.
        var payments = await _userPaymentRepository.TableNoTracking
            .Include(p => p.User)
            .Include(p => p.building)
            .GridifyAsync(query);

        var result = new UserPaymentGetUserPaymentsServiceResponseModel();

        result.PaymentsCount = payments.Count;

        foreach (var payment in payments.Data) 
        {
            // Unpaid payments keep this empty string, while a paid payment with no verified
            // internal payment ends up with null.
            string? transactionCode = string.Empty;

            // This runs one extra query for each paid payment on the page, so ten paid rows cost
            // ten round trips. It takes the first verified match.
            if(payment.IsPaid)
                transactionCode = (await _internalPayments.TableNoTracking
                    .Where(p => p.UserPaymentId == payment.Id && p.IsVerified)
                    .FirstOrDefaultAsync(cancellationToken))?.TransactionCode;

            result.Payments.Add(new()
            {
                Id = payment.Id,
                FullName = payment.User.FirstName + " " + payment.User.LastName,
                Amount = payment.Amount,
                BuildingName = payment.building?.Name,
                CreatedAtUtc = payment.CreatedAtUtc,
                IsPaid = payment.IsPaid,
                TransactionCode = transactionCode,
            });
        }

        return result;
    }
}
