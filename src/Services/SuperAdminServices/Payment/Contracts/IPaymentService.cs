/*
 * Contract for listing one user's payments: the integer id picks the user, and the GridifyQuery
 * supplies filtering, sorting and paging.
 */
using Gridify;
using Microsoft.AspNetCore.Mvc;
using Symero.Apart.Services.SuperAdminServices.Payment.Models;

namespace Symero.Apart.Services.SuperAdminServices.Payment.Contracts;

public interface IPaymentService
{
  Task<PaymentGetUserPaymentsByUserIdServiceResponseModel> GetUserPaymentsByUserIdAsync([FromQuery] int id, [FromQuery] GridifyQuery gridifyQuery, CancellationToken cancellationToken);
}
