/*
 * Binds a request to create a building charge, where ChargeShareType arrives as a string and
 * CostTypes as a list of Guids, and no validation attributes are applied.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Presentation.Models.ChargeInfo;

public class ChargeInfoCreateApiRequestModel
{
    public string Title { get; set; }
    public Guid BuildingId { get; set; }
    public decimal Amount { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime MonthlyPaymentAtUtc { get; set; }
    public int periodOfTime { get; set; }
    public string ChargeShareType { get; set; }
    public List<Guid> CostTypes { get; set; }
}
