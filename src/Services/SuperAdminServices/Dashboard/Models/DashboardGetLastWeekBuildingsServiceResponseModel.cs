/*
 * Holds per-date building counts for a last-week dashboard chart, with each DateTime key mapped to
 * a count.
 */
using System;
using System.Collections.Generic;

namespace Symero.Apart.Services.SuperAdminServices.Dashboard.Models
{
    public class DashboardGetLastWeekBuildingsServiceResponseModel
    {
        public DashboardGetLastWeekBuildingsServiceResponseModel()
        {
            // Starts as an empty dictionary, and a key can appear only once, so there is one count
            // per date.
            Buildings = new Dictionary<DateTime, int>();
        }
        /// <summary>
        ///تاریخ و تعداد
        /// </summary>

        public Dictionary<DateTime, int> Buildings { get; set; }
    }
}
