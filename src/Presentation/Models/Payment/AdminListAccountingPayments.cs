using Symero.Apart.Domain.Payments;

namespace Symero.Apart.Presentation.Models.Payment;

/// <summary>
/// A payment row of the panel's accounting lists.
/// </summary>
public class AdminListAccountingPayments
{
    public string Title { get; set; }
    public Guid? BuildingId { get; set; }
    public string FullName { get; set; }
    public string BuildingName { get; set; }
    public decimal Amount { get; set; }
    public bool IsPaid { get; set; }
    public UserPaymentType UserPaymentType { get; set; }
    public string ChargeShareType { get; set; }
    public DateTime? PaymentAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
