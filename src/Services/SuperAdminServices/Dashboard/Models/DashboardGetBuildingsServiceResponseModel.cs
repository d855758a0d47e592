/*
 * Carries one page of buildings for the super-admin dashboard. Each row holds a building's names,
 * location, unit count, total unit debts and manager contact number. TotalBuildingsCount is kept
 * apart from the list, so it need not equal Buildings.Count.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Models
{
    public class DashboardGetBuildingsServiceResponseModel
    {
        public DashboardGetBuildingsServiceResponseModel()
        {
            // The list starts empty rather than null, so callers can add rows or serialize it
            // before any assignment.
            Buildings = new List<Building>();
        }
        public List<Building> Buildings { get; set; }

        public int TotalBuildingsCount { get; set; }
        public class Building
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string BuildidingName { get; set; }
            public decimal UnitsTotalDebts { get; set; }
            public string Province { get; set; }
            public int UnitsCount { get; set; }
            public string City { get; set; }
            public string ManagerContactNumber { get; set; }
        }
    }
}
