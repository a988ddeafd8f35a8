/*
 * Builds a per-outlet net profit report for a date range. Sales totals, cost and AROED come from
 * daily sheets, and expenses come from cash entries, each summed per outlet in the database. The
 * two results are then merged in memory by outlet ID and sorted by sales.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

public partial class ReportsController : Controller
{
    // Net Profit = Sum(Sales [Retail+Wholesale]) - Sum(Cash Expenses).
    public async Task<IActionResult> NetProfit(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Net Profit";
        ViewData["ActiveNav"] = "Reports";
        await LoadOutletFilterAsync(outletId);

        // With no dates given, the range covers the last 30 days through today. Both ends are cut
        // to midnight and then compared inclusively.
        var dateFrom = (from ?? DateTime.Today.AddDays(-30)).Date;
        var dateTo = (to ?? DateTime.Today).Date;
        // Only outlets returned by ScopedOutletsAsync count, so an outletId outside that scope
        // yields no rows.
        var scopedOutletIds = await (await ScopedOutletsAsync())
            .Select(o => o.OutletID).ToListAsync();

        var sheetsQ = _db.DailySheets.Include(ds => ds.Outlet)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID)
                         && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo);
        if (outletId.HasValue) sheetsQ = sheetsQ.Where(ds => ds.OutletID == outletId.Value);

        var salesByOutlet = await sheetsQ
            .GroupBy(ds => new { ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new
            {
                g.Key.OutletID,
                g.Key.OutletName,
                TotalSalesAmt = g.Sum(ds => ds.RetailSaleAmount + ds.WholeSaleAmount),
                TotalCost = g.Sum(ds => (ds.RetailSaleQty + ds.WholesaleQty) * ds.PurchaseRate),
                AROED = g.Sum(ds => ds.AROED)
            })
            .ToListAsync();

        var cashQ = _db.CashEntries
            .Where(c => scopedOutletIds.Contains(c.OutletID)
                        && c.EntryDate >= dateFrom && c.EntryDate <= dateTo);
        if (outletId.HasValue) cashQ = cashQ.Where(c => c.OutletID == outletId.Value);

        var expensesByOutlet = await cashQ
            .GroupBy(c => c.OutletID)
            .Select(g => new { OutletID = g.Key, Expenses = g.Sum(c => c.Expenses) })
            .ToDictionaryAsync(x => x.OutletID, x => x.Expenses);

        // Rows come only from outlets that have sheets, so expenses for outlets with no sheets are
        // dropped.
        var rows = salesByOutlet
            .Select(s => new NetProfitRow
            {
                OutletID = s.OutletID,
                OutletName = s.OutletName,
                TotalSalesAmt = s.TotalSalesAmt,
                TotalCost = s.TotalCost,
                Expenses = expensesByOutlet.GetValueOrDefault(s.OutletID),
                AROED = s.AROED
            })
            .OrderByDescending(r => r.TotalSalesAmt)
            .ToList();

        return View(new NetProfitViewModel
        {
            OutletID = outletId,
            DateFrom = dateFrom,
            DateTo = dateTo,
            Rows = rows
        });
    }
}
