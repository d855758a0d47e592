/*
 * Holds a list of unit rows together with a Count value. Each row carries its building, location,
 * manager contact, linked owner and resident ids, and total debt. The constructor starts Data as
 * an empty list, so callers can add rows straight away.
 */
namespace Symero.Apart.Services.SuperAdminServices.Payment.Models;

public class DashboardUnitsServiceResponseModel
{
    public DashboardUnitsServiceResponseModel()
    {
        Data = new List<Unit>();
    }
    public class Unit
    {
        public string? Name { get; set; }

        public Guid Id { get; set; }

        public string BuildingName { get; set; } = null!;

        public decimal UnitsTotalDebts { get; set; }

        public string Province { get; set; } = null!;

        public string City { get; set; } = null!;

        public string ManagerContactNumber { get; set; } = null!;


        public int? OwnerId { get; set; }

        public int? ResidentId { get; set; }
    }
    
    public List<Unit> Data { get; set;}
    public int Count { get; set; }
}
