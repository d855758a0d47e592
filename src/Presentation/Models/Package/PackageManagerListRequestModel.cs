namespace Symero.Apart.Presentation.Models.Package;

public class PackageManagerListRequestModel
{
    public string Name { get; set; }
    public float Price { get; set; }
    public int PeriodOfTime { get; set; }
    public int UnitCount { get; set; }
    public DateTime ExpiredOfTimeAtUtc { get; set; }
    public string ExpiredOfTimeAtPersian { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public bool IsActive { get; set; }
    public int IsPackageActive { get; set; }
    public bool IsPaid { get; set; }
    public DateTime? PaymentatUtc { get; set; }
    public Guid PaymentId { get; set; }
    public string DirectLink { get; set; }
}
