/*
 * Contract for creating a user payment from a request model; the new payment's Guid is returned.
 */
using Symero.Apart.Presentation.EndUser.Services.Unit.Models.UserPayment;

namespace Symero.Apart.Presentation.EndUser.Services.Unit.Contracts
{
    public interface IUserPaymentService
    {
                Task<Guid> CreateUserPaymentAsync(

                   CreateUserPaymentServiceRequestModel model,

         CancellationToken cancellationToken);

    }
}
