/*
 * Carries one page of users for the super-admin dashboard. Each row holds a user's ids, name, unit
 * count, total debts and location. TotalUsersCount is set apart from the list, so it need not
 * equal Users.Count.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Models
{
    public class DashboardGetUsersServiceResponseModel
    {
        public DashboardGetUsersServiceResponseModel()
        {
            // Starts as an empty list rather than null.
            Users = new List<User>();
        }
        public List<User> Users { get; set; }
        public int TotalUsersCount { get; set; }


        public class User
        {
            public Guid Id { get; set; }

            /// <summary>
            /// UserId is an int that sits beside the Guid Id, and the two are set independently.
            /// </summary>
            public int UserId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public int UserUnitCount { get; set; }

            public decimal UaserTotalDebts { get; set; }
            public string Province { get; set; }
            public string City { get; set; }
            /// <summary>
            /// Carries the city's id along with its City name, so a row can be matched by id as
            /// well as by text.
            /// </summary>
            public Guid CityId { get; set; }
        }

    }
}
