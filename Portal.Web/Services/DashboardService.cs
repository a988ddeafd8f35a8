/*
 * Computes the dashboard figures with one query per figure, each narrowed by the optional group
 * and outlet IDs. When both IDs are null, every row counts.
 */
using Microsoft.EntityFrameworkCore;
using Portal.Application.Interfaces;
using Portal.Application.Models;
using Portal.Infrastructure.Data;

namespace Portal.Web.Services;

/// <summary>
/// Counts and today's sales for the dashboard, narrowed to a group and outlet when given.
/// </summary>
public class DashboardService(AppDbContext db) : IDashboardService
{
    public async Task<DashboardStats> GetStatsAsync(int? groupId = null, int? outletId = null)
    {
        // Sheets and purchases match only when their date equals today's midnight value exactly.
        var today = DateTime.Today;
        // Users are narrowed by group only, never by outlet.
        var users = db.Users.Where(u => groupId == null || u.GroupID == groupId);
        var outlets = db.Outlets.Where(o => (groupId == null || o.GroupID == groupId) && (outletId == null || o.OutletID == outletId));
        // When an outlet is given, only its items count, whatever the group; otherwise the count
        // covers the group or everything.
        var outletItems = db.OutletItems.Where(oi => outletId != null ? oi.OutletID == outletId : groupId == null || oi.GroupID == groupId);
        // With two groups selling 300 and 50 today, no filter gives 350 and the first group's
        // filter gives 300; with no sheets the sum is 0.
        var sheets = db.DailySheets.Where(ds => ds.EntryDate == today
            && (groupId == null || ds.GroupID == groupId) && (outletId == null || ds.OutletID == outletId));

        // The queries are awaited one at a time, since one context does not run two queries at
        // once.
        return new DashboardStats
        {
            TotalUsers = await users.CountAsync(),
            TotalOutlets = await outlets.CountAsync(),
            TotalBrands = await db.Brands.CountAsync(),
            ItemsSet = await outletItems.CountAsync(),
            TotalGroups = await db.Groups.CountAsync(g => groupId == null || g.GroupID == groupId),
            TodayRetailAmount = await sheets.SumAsync(ds => ds.RetailSaleAmount),
            TodayWholesaleAmount = await sheets.SumAsync(ds => ds.WholeSaleAmount),
            TodayPurchaseCount = await db.Purchases.CountAsync(p => p.PurchaseDate == today
                && (groupId == null || p.GroupID == groupId) && (outletId == null || p.OutletID == outletId)),
            RecentActivities = await db.ActivityLogs.OrderByDescending(a => a.CreatedAtUtc).Take(10).ToListAsync()
        };
    }
}
