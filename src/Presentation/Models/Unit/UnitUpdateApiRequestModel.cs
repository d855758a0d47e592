namespace Symero.Apart.Presentation.Models.Unit;

public class UnitUpdateApiRequestModel
{
    public string Name { get; set; }
    public int Meterage { get; set; }
    public int Floor { get; set; }
    public string Direction { get; set; }
    public bool HasWarehouse { get; set; }
    public bool HasParking { get; set; }
}

public class UnitUpdateApiResponseModel
{
    public Guid UpdatedUnitId { get; set; }
}
