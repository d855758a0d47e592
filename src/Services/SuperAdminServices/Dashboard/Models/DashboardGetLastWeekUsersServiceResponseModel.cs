/*
 * Holds per-date user counts for a last-week dashboard chart, with each DateTime key mapped to a
 * count.
 */
using System;
using System.Collections.Generic;

namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Models
{
    public class DashboardGetLastWeekUsersServiceResponseModel
    {
        public DashboardGetLastWeekUsersServiceResponseModel()
        {
            // Starts empty; a dictionary allows one entry per DateTime, so there is one count per
            // date.
            Users = new Dictionary<DateTime, int>();
        }
        /// <summary>
        /// تاریخ و تعداد
        /// </summary>
        public Dictionary<DateTime, int> Users { get; set; }
    }
}
