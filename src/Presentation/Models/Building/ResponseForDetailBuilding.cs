/*
 * Building detail response in which the unit count, charge infos, extra costs and unit set are all
 * carried as strings.
 */
namespace Symero.Apart.Presentation.Models.Building;

public class ResponseForDetailBuilding
{
    public Guid BuildingId { get; set; }
    public string BuildingName { get; set; }
    public string UnitCount { get; set; }
    public string BuildingChargeInfos { get; set; }
    public string ExtraCosts { get; set; }
    public string UnitSet { get; set; }
}
