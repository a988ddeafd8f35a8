/*
 * Serves a business performance report to super admins. The action works out which group the
 * caller may see, drops dates the database cannot store, and passes the filters to
 * BuildBusinessPerformance. That builder finds the outlets in scope, then runs grouped queries for
 * billing totals, item profit and active order counts across two contexts. It joins the results in
 * memory by outlet id. Rows and filters reach the view through ViewBag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Infrastructure.Data;

namespace Portal.Web.Controllers
{
    [Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
    public partial class ReportsController : Controller
    {
        public async Task<IActionResult> BusinessPerformance(int? groupId, int? outletId, DateTime? from, DateTime? to)
        {
            // Platform super admins may choose any group, and a null group means all groups;
            // everyone else is limited to the group that EffectiveGroupId.Get gives for the
            // signed-in user.
            var effectiveGroupId = User.IsInRole("PlatformSuperAdmin") ? groupId : EffectiveGroupId.Get(HttpContext.User);
            // A date earlier than the SQL Server datetime minimum is treated as no bound rather
            // than sent to the query.
            from = from.HasValue && from.Value.Date >= System.Data.SqlTypes.SqlDateTime.MinValue.Value.Date ? from : (DateTime?)null;
            to = to.HasValue && to.Value.Date >= System.Data.SqlTypes.SqlDateTime.MinValue.Value.Date ? to : (DateTime?)null;

            var rows = await BuildBusinessPerformance(effectiveGroupId, outletId, from, to);
            // The requested groupId, not effectiveGroupId, goes back to the view.
            ViewBag.GroupId = groupId;
            ViewBag.OutletId = outletId;
            ViewBag.From = from;
            ViewBag.To = to;
            ViewBag.Rows = rows;
            return View();
        }

        private async Task<List<(int OutletId, string OutletName, decimal TotalBilling, decimal TotalProfit, decimal AverageDailyOrderValue)>> BuildBusinessPerformance(int? effectiveGroupId, int? outletId, System.DateTime? from, System.DateTime? to)
        {
            var outletQuery = _outletDbContext.OutletMasters.AsQueryable();
            if (effectiveGroupId.HasValue)
                outletQuery = outletQuery.Where(m => m.GroupId == effectiveGroupId.Value);
            if (outletId.HasValue)
                outletQuery = outletQuery.Where(m => m.OutletId == outletId.Value);

            var outlets = await outletQuery.Select(m => new { m.OutletId, m.OutletName }).ToListAsync();
            // With no outlets in scope, the builder returns early and runs none of the billing or
            // order queries.
            if (!outlets.Any())
                return new List<(int, string, decimal, decimal, decimal)>();

            var outletIds = outlets.Select(m => m.OutletId).ToList();
            var query = _billingDbContext.BillingHistories.Where(b => outletIds.Contains(b.OutletId));
            if (from.HasValue)
                query = query.Where(b => b.BillDate >= from.Value.Date);
            if (to.HasValue)
                query = query.Where(b => b.BillDate <= to.Value.Date.AddDays(1).AddTicks(-1));

            var grouped = await query
                .GroupBy(b => b.OutletId)
                .Select(g => new { OutletId = g.Key, TotalBilling = g.Sum(x => (decimal?)x.GrandTotal) ?? 0 })
                .ToListAsync();

            var billingIds = grouped.Select(g => g.OutletId).ToList();
            var profitByOutlet = await _billingDbContext.BillingHistoryItems
                .Where(i => billingIds.Contains(i.OutletId))
                .GroupBy(i => i.OutletId)
                .Select(g => new { OutletId = g.Key, Profit = g.Sum(x => x.ItemProfitValue) })
                .ToDictionaryAsync(x => x.OutletId, x => x.Profit);

            // Only active orders are counted, and they use the same date window as billing.
            var ordersCount = await _outletDbContext.OrderHistories
                .Where(o => outletIds.Contains(o.OutletId) && o.IsActive && (!from.HasValue || o.OrderDate >= from.Value.Date) && (!to.HasValue || o.OrderDate <= to.Value.Date.AddDays(1).AddTicks(-1)))
                .GroupBy(o => o.OutletId)
                .Select(g => new { OutletId = g.Key, Orders = g.Count() })
                .ToDictionaryAsync(x => x.OutletId, x => x.Orders);

            // Each row is built from an outlet with billing in range. The average is billing
            // divided by order count, so 1200 over 4 orders gives 300, or 0 when there are no
            // orders.
            var rows = grouped.Select(g =>
            {
                // This lookup always finds a match, because grouped ids come from outletIds.
                var name = outlets.First(o => o.OutletId == g.OutletId).OutletName;
                var profit = profitByOutlet.TryGetValue(g.OutletId, out var p) ? p : 0;
                var avg = ordersCount.TryGetValue(g.OutletId, out var c) && c > 0 ? g.TotalBilling / c : 0;
                return (g.OutletId, name, g.TotalBilling, profit, avg);
            }).OrderByDescending(r => r.TotalBilling).ToList();

            return rows;
        }
    }
}
