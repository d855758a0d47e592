using Symero.Apart.Domain.services;

namespace Symero.Apart.Presentation.Models.Services;

/// <summary>
/// One service request as the panel's detail page shows it, with the address written out.
/// </summary>
public class ServiceFactorShow
{
    public Guid FactorId { get; set; }
    public string UserName { get; set; }
    public string TrackingId { get; set; }
    public string CategoryName { get; set; }
    public string Coupon { get; set; }
    public string Address { get; set; }
    public string Description { get; set; }
    public string Details { get; set; }
    public string Status { get; set; }
    public decimal TotalOriginal { get; set; }
    public decimal TotalFinal { get; set; }
    public List<ServiceFactorItems> FactorItems { get; set; }
    public DateTime? GetServiceTime { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
}

/// <summary>
/// A service request the support team writes for a user, at one of the user's saved addresses.
/// </summary>
public class ServiceFactorCreateBySupportTeam : ServiceFactorCreate
{
    public int UserId { get; set; }
}
