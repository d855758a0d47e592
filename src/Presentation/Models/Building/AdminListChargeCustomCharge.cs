/*
 * Row shape for listing charges, where both PeriodOfTime and PeriodOfTimeAtUtc are nullable, so a
 * row may carry neither.
 */
namespace Symero.Apart.Presentation.Models.Building
{
    public class AdminListChargeCustomCharge
    {
        public Guid ChargeId { get; set; }
        public string Title { get; set; }
        public decimal Amount { get; set; }
        public string ChargeShareType { get; set; }
        public int? PeriodOfTime { get; set; }
        public DateTime? PeriodOfTimeAtUtc { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
