using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Building;

/// <summary>
/// The rent contract of a unit: deposit (StayPaymentInToman), monthly rent and the day of the
/// month it is due (ContractPaymentAt).
/// </summary>
public class UnitContract : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public Guid UnitId { get; set; }
    public Unit Unit { get; set; }
    public decimal RentPaymentInToman { get; set; }
    public decimal StayPaymentInToman { get; set; }
    public int ContractPaymentAt { get; set; }
    public DateTime? ContractStartDateAtUtc { get; set; }
    public DateTime? ContractFinishDateAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
