using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Payments;
using System;

namespace Symero.Apart.Domain;

/// <summary>
/// One gateway attempt to pay a UserPayment. Price is in Toman; VerifiedPrice is the amount the
/// gateway reports, in Rial.
/// </summary>
public class InternalPayment : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int? UserId { get; set; }
    public User User { get; set; }
    public Guid UserPaymentId { get; set; }
    public UserPayment Payment { get; set; }
    public decimal Price { get; set; }
    public string? Gateway { get; set; }
    public long TrackingNumber { get; set; }
    public bool RequestResultIsSucceed { get; set; }
    public string? RequestResultStatus { get; set; }
    public string? RequestResultMessage { get; set; }
    public bool IsVerified { get; set; }
    public string? TransactionCode { get; set; }
    public decimal VerifiedPrice { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
