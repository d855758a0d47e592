/*
 * Holds one row of the admin charge list as plain settable properties; FullName is the only
 * property declared nullable, and Amount is a decimal.
 */
namespace Symero.Apart.Presentation.Models.Building
{
    /// <summary>
    /// Row for the admin charge list.
    /// </summary>
    public class AdminListChargeInfo
    {
        public string Title { get; set; }

        public string BuildingName { get; set; }
        public decimal Amount { get; set; }
        public string Mobile { get; set; }
        public string ChargeShareType { get; set; }

        public string? FullName { get; set; }

        public DateTime CreatedAtUtc { get; set; }
    }
}
