/*
 * Settable data holder describing one user payment: its amount, the paying user, the unit and
 * building, the payment method and its source.
 */
using System.ComponentModel.DataAnnotations;
using Symero.Apart.Domain.Payments;

namespace Symero.Apart.Presentation.EndUser.Services.Unit.Models.UserPayment;

public class CreateUserPaymentServiceRequestModel
{
    public decimal Amount { get; set; }
    public int UserId { get; set; }
    public PayBy PayBy { get; set; }
    public Guid UnitId { get; set;}
    public Guid BuildingId { get; set; } 
    /// <summary>
    /// Each of these four optional ids can link the payment to a particular charge record, and the
    /// model itself does not require any of them to be set.
    /// </summary>
    public Guid? ResidentCostForUnitId { get; set; } 
    public Guid? ExtraCostId { get; set; } 
    public Guid? CustomBuildingUnitsChargeInfoId { get; set; } 
    public Guid? BuildingChargeInfoId { get; set; } 
    public UserPaymentSource UserPaymentSource { get; set; }
}
