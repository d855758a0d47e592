/*
 * Has the same fields as ChargeInfoCreateApiRequestModel plus a Units list, so each listed unit
 * can carry its own amount next to the overall Amount.
 */
namespace Symero.Apart.Presentation.Models.ChargeInfo;

public class ChargeInfoCreateCustomChargeApiRequestModel
{
    public string Title { get; set; }
    public Guid BuildingId { get; set; }
    public decimal Amount { get; set; }
    public int periodOfTime { get; set; }
    public string ChargeShareType { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime MonthlyPaymentAtUtc { get; set; }
    public List<Guid> CostTypes { get; set; }
    public List<UnitCharge> Units { get; set; }
    
    /// <summary>
    /// Because this class is nested, outside code refers to it as
    /// ChargeInfoCreateCustomChargeApiRequestModel.UnitCharge.
    /// </summary>
    public class UnitCharge
    {
        public Guid UnitId { get; set; }
        public decimal Amount { get; set; }
    }
}
