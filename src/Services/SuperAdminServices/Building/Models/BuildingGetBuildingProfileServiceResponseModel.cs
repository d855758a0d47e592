/*
 * Carries one building's profile as GetBuildingProfileAsync fills it, adding computed unit, debt
 * and charge-share values to the stored attributes.
 */
using NetTopologySuite.Geometries;

namespace Symero.Apart.Services.SuperAdminServices.Building.Models;

public class BuildingGetBuildingProfileServiceResponseModel
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Location { get; set; }
    public Point GeoLocation { get; set; }
    public string Address { get; set; }
    public int DisplayId { get; set; }
    /// <summary>
    /// The stored unit count, which may differ from RealUnitsCount.
    /// </summary>
    public int UnitsCount { get; set; }
    public string Direction { get; set; }
    public bool HasRamp { get; set; }
    public string ConstrationYear { get; set; }
    public bool HasElevator { get; set; }
    public bool HasLobby { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// The number of unit records actually loaded for the building.
    /// </summary>
    public int RealUnitsCount { get; set; }
    public decimal TotalDebts { get; set; }
    /// <summary>
    /// Empty, the fixed custom-charge label, or the name of the last charge info's share type.
    /// </summary>
    public string ChargeShareType { get; set; }
}
