/*
 * Builds a per-outlet monthly summary of purchases, wholesale and retail sales, gross profit and
 * closing stock value, limited to the caller's scoped outlets and optionally to one outlet.
 * Purchases and daily sheets are summed in the database. Closing stock is totalled in memory from
 * each item's latest sheet in the month. The three results are joined by outlet ID into view rows
 * sorted by name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

[Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
public partial class ReportsController : Controller
{
    /// <summary>
    /// A missing year or month falls back to today's; a month outside 1–12 makes the DateTime
    /// constructor throw.
    /// </summary>
    public async Task<IActionResult> MonthlyStatement(int? outletId, int? year, int? month)
    {
        ViewData["Title"] = "Monthly Statement";
        ViewData["ActiveNav"] = "Reports";
        await LoadOutletFilterAsync(outletId);

        var y = year ?? DateTime.Today.Year;
        var m = month ?? DateTime.Today.Month;
        var start = new DateTime(y, m, 1);
        // The end value is midnight of the month's last day, so the inclusive filters below only
        // match last-day entries at or before that time.
        var end = start.AddMonths(1).AddDays(-1);

        // Scoped IDs are loaded into a list first, so every filter below can test them with
        // Contains.
        var scopedIds = await (await ScopedOutletsAsync()).Select(o => o.OutletID).ToListAsync();
        var purchases = _db.Purchases.Where(p => scopedIds.Contains(p.OutletID) && p.PurchaseDate >= start && p.PurchaseDate <= end);
        var dailies = _db.DailySheets.Include(ds => ds.Outlet)
            .Where(ds => scopedIds.Contains(ds.OutletID) && ds.EntryDate >= start && ds.EntryDate <= end);
        if (outletId.HasValue)
        {
            // This narrows the scoped set rather than replacing it, so an out-of-scope outlet
            // yields no rows.
            purchases = purchases.Where(p => p.OutletID == outletId.Value);
            dailies = dailies.Where(ds => ds.OutletID == outletId.Value);
        }

        var purchaseByOutlet = await purchases.GroupBy(p => p.OutletID)
            .Select(g => new { OutletID = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(
                x => x.OutletID,
                x => x.Amount);

        // Rows come only from daily sheets, so an outlet with purchases but no daily entries in the
        // month is left out.
        var salesByOutlet = await dailies.GroupBy(ds => new { ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new
            {
                g.Key.OutletID, g.Key.OutletName,
                Wholesale = g.Sum(ds => ds.WholeSaleAmount),
                Retail = g.Sum(ds => ds.RetailSaleAmount),
                GrossProfit = g.Sum(ds => (ds.RetailSaleAmount + ds.WholeSaleAmount) - (ds.RetailSaleQty + ds.WholesaleQty) * ds.PurchaseRate)
            })
            .ToListAsync();

        // Closing stock value per outlet: each (outlet, item) closing × purchase rate,
        // taken from the latest entry within the month.
        var latest = await _db.DailySheets
            .Where(ds => scopedIds.Contains(ds.OutletID) && ds.EntryDate >= start && ds.EntryDate <= end)
            .Where(ds => !outletId.HasValue || ds.OutletID == outletId.Value)
            .GroupBy(ds => new { ds.OutletID, ds.ItemID })
            .Select(g => g.OrderByDescending(ds => ds.EntryDate).First())
            .ToListAsync();
        // For example, items closing at 10 × 5 and 4 × 2.5 give an outlet value of 60.
        var closingValueByOutlet = latest.GroupBy(ds => ds.OutletID)
            .ToDictionary(g => g.Key, g => g.Sum(ds => ds.ClosingStock * ds.PurchaseRate));

        // Outlets absent from either dictionary get 0 for that column.
        var rows = salesByOutlet.Select(row => new MonthlyStatementRow
            {
                OutletName = row.OutletName,
                TotalPurchaseAmt = purchaseByOutlet.GetValueOrDefault(row.OutletID, 0m),
                TotalWholesaleAmt = row.Wholesale,
                TotalRetailAmt = row.Retail,
                ClosingStockValue = closingValueByOutlet.GetValueOrDefault(row.OutletID, 0m),
                GrossProfit = row.GrossProfit
            })
            .OrderBy(r => r.OutletName)
            .ToList();

        // The resolved year and month are returned so the view shows the period even when defaults
        // were applied.
        return View(new MonthlyStatementViewModel { OutletID = outletId, Year = y, Month = m, Rows = rows });
    }
}
