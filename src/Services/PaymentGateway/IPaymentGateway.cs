/*
 * Contract for starting a gateway transaction from an input model, with cancellation support.
 */
using Parbad;
using Parbad.Gateway.ZarinPal;
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Services.PaymentGateway
{
    public interface IPaymentGateway
    {
        Task<CreateTransactionOutput> CreateTransaction(
            CreateTransactionInput input, 
            CancellationToken cancellationToken);
    }
}
