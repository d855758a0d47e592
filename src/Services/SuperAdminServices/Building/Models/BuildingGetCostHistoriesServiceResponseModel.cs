/*
 * Holds a page of cost history rows, plus the total payment count that Gridify reported.
 */
namespace Symero.Apart.Services.SuperAdminServices.Building.Models;

public class BuildingGetCostHistoriesServiceResponseModel
{
    public BuildingGetCostHistoriesServiceResponseModel()
    {
        // The list starts empty so the service can add rows directly.
        Costs = new List<Cost>();
    }

    /// <summary>
    /// Counts payments, so it can differ from Costs.Count when one payment expands into several
    /// rows.
    /// </summary>
    public int CostCount { get; set; }
    public List<Cost> Costs { get; set; }

    public class Cost
    {
        public string CostType { get; set; }
        public decimal Amount { get; set; }
        public string ManagerFirstName { get; set; }
        public string ManagerLastName { get; set; }
        /// <summary>
        /// Guid.Empty when the payment has no unit.
        /// </summary>
        public Guid UnitId { get; set; }
        public string UnitName { get; set; }
        public Guid? BuildingId { get; set; }
        public string BuildingName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
