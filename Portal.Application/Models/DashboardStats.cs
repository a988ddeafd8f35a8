/*
 * Data holder for dashboard figures: counts, today's retail and wholesale amounts, and recent
 * activity entries.
 */
using System.Collections.Generic;
using Portal.Domain.Entities;

namespace Portal.Application.Models
{
    public class DashboardStats
    {
        public int TotalUsers { get; set; }
        public int TotalOutlets { get; set; }
        public int TotalBrands { get; set; }
        public int ItemsSet { get; set; }
        public int TotalGroups { get; set; }
        public decimal TodayRetailAmount { get; set; }
        public decimal TodayWholesaleAmount { get; set; }

        public int TodayPurchaseCount { get; set; }

        /// <summary>
        /// Starts as an empty list, so it reads as empty rather than null when nothing is assigned.
        /// </summary>
        public List<ActivityLog> RecentActivities { get; set; } = new List<ActivityLog>();
    }
}
