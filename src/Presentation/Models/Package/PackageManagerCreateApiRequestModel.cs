namespace Symero.Apart.Presentation.Models.Package;

public class PackageManagerCreateApiRequestModel
{
    public Guid BuildingId { get; set; }
    public Guid PackageId { get; set; }
    public int UnitCount { get; set; }
}
