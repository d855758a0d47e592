/*
 * Summary response for several buildings, giving overall building, unit and debt totals alongside
 * a per-building list with each building's own debt total and count of units with debts.
 */
namespace Symero.Apart.Presentation.Models.Building
{
    public class GetAllBuildingDetailsWithTotalDebtsApiResponseModel
    {
        public int BuildingCount { get; set; }
        public int UnitsCount { get; set; }
        public decimal TotalDebts { get; set; }
        /// <summary>
        /// This Building is the nested row class declared below in this namespace.
        /// </summary>
        public List<Building> Buildings { get; set; }
        public int UnitsWithDebtsCount { get; set; }
    }

    public class Building
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int UnitCount { get; set; }
        public string Address { get; set; }
        public int Meterage { get; set; }
        public decimal TotalDebts { get; set; }
        public int UnitsWithDebtsCount { get; set; }
    }
}
