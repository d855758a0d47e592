/*
 * Row shape for admin lists of extra charges, pairing each charge's title, amount, share type and
 * deadline with a building name, a mobile number and an optional full name.
 */
using Symero.Apart.Domain.Charge;

namespace Symero.Apart.Presentation.Models.Building
{
    public class AdminListExtraCharges
    {
        public string Title { get; set; }

        public string BuildingName { get; set; }
        public decimal Amount { get; set; }
        public string Mobile { get; set; }
        public string ChargeShareType { get; set; }

        public string? FullName { get; set; }
        public DateTime DeadlineAtUtc { get; set; }

        public DateTime CreatedAtUtc { get; set; }
    }
}
