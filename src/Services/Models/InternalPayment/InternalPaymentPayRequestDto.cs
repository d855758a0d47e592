/*
 * Request data handed to the internal payment service to open a payment record. In the shown code,
 * the gateway sets only Gateway, Price and UserPaymentId.
 */
using Entities;
using Parbad.Storage.Abstractions.Models;

namespace Symero.Apart.Services.Models.InternalPayment;

public class InternalPaymentPayRequestDto
{
    public User User { get; set; }
    public Payment Payment { get; set; }
    public decimal Price { get; set; }

    public int UserId { get; set; }

    public string Gateway { get; set; }

    public Guid UserPaymentId { get; set; }
}
