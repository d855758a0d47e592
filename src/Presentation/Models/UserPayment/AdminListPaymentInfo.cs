/*
 * One row in an admin list of payments: amount, tracking number, source and PayBy. The nullable
 * ids link it to a building charge, extra cost or order, and PaymentAtUtc may be null.
 */
using Symero.Apart.Domain.Payments;

namespace Symero.Apart.Presentation.Models.UserPayment;

public class AdminListPaymentInfo
{
    public Guid PaymentId { get; set; }
    public decimal Amount { get; set; }
    public Guid? BuildingChargeInfoId { get; set; }
    public Guid? ExtraCostId { get; set; }
    public Guid? OrderId { get; set; }
    public long TrackingNumber { get; set; }
    public int UserPaymentSource { get; set; }
    public PayBy PayBy { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? PaymentAtUtc { get; set; }
}
