/*
 * Data needed to start one gateway transaction for a stored user payment.
 */
using System;

namespace Symero.Apart.Services.PaymentGateway;

public class CreateTransactionInput
{
    public string UserId { get; set; }
    public string CallbackUrl { get; set; }
    public decimal Amount { get; set; }

    public Guid UserPaymentId { get; set; }
}
