/*
 * Groups a domain BuildingChargeInfo and a CustomBuildingUnitsChargeInfo with a unit name into one
 * response.
 */
using Symero.Apart.Domain.Charge;

namespace Symero.Apart.Presentation.Models.Building;
public class AdminResponseForBuildingUserChargeInfo
{
    public BuildingChargeInfo ChargeInfo { get; set; }
    public CustomBuildingUnitsChargeInfo CustomUnitChargeInfo { get; set; }
    public string UnitName { get; set; }
}
