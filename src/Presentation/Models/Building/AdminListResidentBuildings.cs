/*
 * Row shape for residents by unit, giving a full name, mobile and unit name, plus the count of
 * residents in that unit.
 */
namespace Symero.Apart.Presentation.Models.Building
{
    public class AdminListResidentBuildings
    {
        public Guid UnitId { get; set; }
        public string FullName { get; set; }
        public string Mobile { get; set; }
        public string UnitName { get; set; }
        public int TotalResidentsInUnit { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
