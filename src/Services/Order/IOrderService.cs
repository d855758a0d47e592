/*
 * Contract for the order lifecycle: CreateOrder returns the new order together with its user
 * payment, which CompleteOrder or FailOrder then receive along with the response JSON; only the
 * failure call also takes the payment.
 */
using Symero.Apart.Domain.Order;

namespace Symero.Apart.Services.Order
{
    public interface IOrderService
    {
        Task CompleteOrder(Domain.Order.Order order, string ResponseJson, CancellationToken cancellationToken);

        Task FailOrder(

            Domain.Order.Order order,
            Domain.Payments.UserPayment userPayment,
            string ResponseJson,
            CancellationToken cancellationToken);

        Task<(Domain.Order.Order, Domain.Payments.UserPayment)> CreateOrder(
            string userId,
            Guid productId,
            decimal amount,
            string RequestJson,
            CancellationToken cancellationToken);
    }
}
