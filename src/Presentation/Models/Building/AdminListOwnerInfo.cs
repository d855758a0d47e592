/*
 * Row shape for listing owners in which every identifier is a string, and the building and unit
 * fields are nullable, so a row can exist without either.
 */
namespace Symero.Apart.Presentation.Models.Building
{
    public class AdminListOwnerInfo
    {
        public string? BuildingId { get; set; }
        public string? BuildingName { get; set; }
        public string Mobile { get; set; }
        public string UserId { get; set; }
        public string? UnitId { get; set; }
        public string? UnitName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string FullName { get; set; }
    }
}
