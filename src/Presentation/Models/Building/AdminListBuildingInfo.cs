/*
 * Flat row shape for an admin list of buildings, giving each building's name, its optional manager
 * name and mobile, unit count, province, city and creation time.
 */
namespace Symero.Apart.Presentation.Models.Building
{
    public class AdminListBuildingInfo
    {
        public Guid BuildingId { get; set; }
        public string BuildingName { get; set; }
        public string? FullName { get; set; }
        public string? MobileManager { get; set; }
        public int CountUnit { get; set; }
        public string ProvinceName { get; set; }
        public string CityName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
