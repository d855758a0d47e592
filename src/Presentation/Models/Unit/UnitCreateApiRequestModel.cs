/*
 * Request body for creating a unit in the building given by BuildingId, with name, Meterage,
 * floor, direction, and warehouse and parking flags.
 */
namespace Symero.Apart.Presentation.Models.Unit;

public class UnitCreateApiRequestModel
{
    public Guid BuildingId { get; set; }
    public string Name { get; set; }
    public int Meterage { get; set; }
    public int Floor { get; set; }
    public string Direction { get; set; }
    public bool HasWarehouse { get; set; }
    public bool HasParking { get; set; }
}
