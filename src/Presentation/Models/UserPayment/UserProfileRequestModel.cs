/*
 * Reports a payment made for a unit, with its time and tracking number; the nullable ids name the
 * payment or charge it concerns.
 */
namespace Symero.Apart.Presentation.Models.UserPayment;

public class UserProfileRequestModel
{
    public Guid? PaymentId { get; set; }
    public Guid? BuildingChangeInfoId { get; set; }
    public Guid? ExtraCostId { get; set; }
    public Guid? CustomBuildingUnitsChargeInfoId { get; set; }
    public Guid UnitId { get; set; }
    public DateTime PaymentAtUtc { get; set; }
    public long TrackingNumber { get; set; }
}
