namespace Symero.Apart.Presentation.Models.Unit;

public class UnitSetUnitResidentApiRequestModel
{
    public string Mobile { get; set; }
    public int TotalResidentsInUnit { get; set; }
}
