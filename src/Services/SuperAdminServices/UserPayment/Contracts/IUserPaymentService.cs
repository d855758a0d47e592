/*
 * Contract for the user-payments list, with filtering, sorting and paging taken from a
 * GridifyQuery.
 */
using Gridify;
using Symero.Apart.Services.SuperAdminServices.UserPayment.Models;

namespace Symero.Apart.Services.SuperAdminServices.UserPayment.Contracts;

public interface IUserPaymentService
{
    Task<UserPaymentGetUserPaymentsServiceResponseModel> GetUserPaymentsAsync(GridifyQuery query, CancellationToken cancellationToken);
}
