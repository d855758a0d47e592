using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Payments;

/// <summary>
/// Money a manager moves from a building's balance to the manager's own wallet; the matching
/// UserPayment points here through TransferPaymentId.
/// </summary>
public class TransferPayment : BaseEntity<Guid>
{
    public int UserId { get; set; }
    public Guid BuildingId { get; set; }
    public decimal Price { get; set; }
    public bool IsPaid { get; set; }
}
