/*
 * Contract for orders paid through a gateway. Creating an order takes a callback URL and returns a
 * gateway output. Verification by tracking number and verified price returns a success flag with
 * the order, and completion or failure records the response JSON. The redirect URLs for both
 * outcomes come from the two synchronous getters.
 */
using Entities;
using Parbad;
using System.Threading;
using Symero.Apart.Domain.Order;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Product;
using Symero.Apart.Services.PaymentGateway;

namespace Symero.Apart.Services.Order
{
    public interface IOrderServiceWithGateway
    {
        Task CompleteGatewayOrder(
           Domain.Order.Order order,
           string ResponseJson,
           CancellationToken cancellationToken);


        /// <summary>
        /// The failure URL takes an optional reason, which defaults to an empty string.
        /// </summary>
        string GetFailedUrl(string reason = "");

        string GetSuccessfulUrl();

        Task FailGatewayOrder(

            Domain.Order.Order order,
             string  ResponseJson,
            CancellationToken cancellationToken);

        Task<(bool IsSuccessful, Domain.Order.Order Order)> VerifyOrderPayment(
            long trackingNumber,
            string transactionCode,
            decimal verifiedPrice,
            CancellationToken cancellationToken
            );


        /// <summary>
        /// Takes amount and payAmount as two separate decimals, together with the gateway callback
        /// URL.
        /// </summary>
        Task<OrderServiceModel.CreateOrderGatewayOutput> CreateOrderWithGateWay(
        string userId,
        Guid productId,
        decimal amount,
        decimal payAmount,
        string GatewayCallbackUrl,
        string RequestJson,
        CancellationToken cancellationToken);

        /// <summary>
        /// Unlike VerifyOrderPayment, this takes no transaction code and no cancellation token.
        /// </summary>
        Task<(bool IsSuccessful, Domain.Order.Order Order)> GetVerifiedOrderPayment(
    long trackingNumber, decimal verifiedPrice);

        Task ProcessInaxOrderAfterGateway(Domain.Order.Order order, CancellationToken cancellationToken);
    };
}
