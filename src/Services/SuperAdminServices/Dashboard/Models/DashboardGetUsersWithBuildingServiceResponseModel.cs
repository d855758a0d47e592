/*
 * Carries a page of user-and-building rows for the super-admin dashboard. Each row pairs a user's
 * name with one building, that building's total debts, and province and city ids and names.
 */
using System;
using System.Collections.Generic;

namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Models
{
    public class DashboardGetUsersWithBuildingServiceResponseModel
    {
        public DashboardGetUsersWithBuildingServiceResponseModel()
        {
            Data = new List<UserBuilding>();
        }

        /// <summary>
        /// Set separately from Data, so it need not equal Data.Count.
        /// </summary>
        public int Count { get; set; }
        public List<UserBuilding> Data { get; set; }
        public class UserBuilding
        {
            public string UserName { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            /// <summary>
            /// Nullable, so a row can stand for a user with no building, and BuildingName may then
            /// be empty as well.
            /// </summary>
            public Guid? BuildingId { get; set; }
            public string BuildingName { get; set; }
            public decimal TotalDebts { get; set; }
            public Guid ProviceId { get; set; }
            public string Province { get; set; }
            public Guid CityId { get; set; }
            public string City { get; set; }
        }
    }
}
