namespace Symero.Apart.Presentation.Models.Services;

public class ServiceFactorCreate
{
    public Guid CategoryId { get; set; }
    /// <summary>A saved address of the user or the id of a building they manage.</summary>
    public Guid AddressId { get; set; }
    public string Coupon { get; set; }
    public string Description { get; set; }
    public string Details { get; set; }
    public decimal TotalOriginal { get; set; }
    public decimal TotalFinal { get; set; }
    public string Items { get; set; }
}

public class AcceptOneOfWorkerFromUser
{
    public Guid factorId { get; set; }
    public Guid workerId { get; set; }
}

public class CloseFactorFromWorker
{
    public Guid factorId { get; set; }
}

public class ServiceFactorItemsCreate
{
    public Guid FactorId { get; set; }
    public string Items { get; set; }
}
