using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Application.Services;
using Portal.Domain.Entities;
using Portal.Domain.Enums;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

public partial class ReportsController : Controller
{
    // GET /Reports/StockSummary
    public async Task<IActionResult> StockSummary(DateTime? asOf)
    {
        ViewData["Title"]     = "Stock Summary";
        ViewData["ActiveNav"] = "Reports";

        // Cutoff is midnight at the start of the day after asOf, so "< cutoff" keeps entries at
        // any time on asOf itself. For example, asOf on the 5th at 14:30 gives a cutoff of 00:00
        // on the 6th.
        DateTime cutoff = (asOf ?? DateTime.Today).Date.AddDays(1); // include full day

        var scoped = await ScopedOutletsAsync();
        // If no outlets are in scope, the list is empty, Contains matches nothing, and the report
        // has no rows.
        var scopedIds = await scoped.Select(o => o.OutletID).ToListAsync();

        var sheets = await _db.DailySheets
            .Include(ds => ds.Outlet)
            .Where(ds => scopedIds.Contains(ds.OutletID) && ds.EntryDate < cutoff)
            .ToListAsync();

        // Grouping by OutletID as well as the name keeps two outlets with the same name in
        // separate rows.
        var rows = sheets
            .GroupBy(ds => new { ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new StockSummaryRow
            {
                OutletName       = g.Key.OutletName,
                OpeningStockQty  = g.Sum(ds => ds.OpeningStockQty),
                NewPurchaseQty   = g.Sum(ds => ds.NewPurchaseQty),
                RetailSaleQty    = g.Sum(ds => ds.RetailSaleQty),
                WholesaleQty     = g.Sum(ds => ds.WholesaleQty),
                ClosingStockQty  = g.Sum(ds => ds.ClosingStockQty),
            })
            .OrderBy(r => r.OutletName)
            .ToList();

        // The view gets the requested date, not the day-after cutoff used for filtering.
        return View(new StockSummaryViewModel { AsOf = asOf ?? DateTime.Today, Rows = rows });
    }

    // GET /Reports/GrossProfit
    public async Task<IActionResult> GrossProfit(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"]     = "Gross Profit";
        ViewData["ActiveNav"] = "Reports";

        await LoadOutletFilterAsync(outletId);

        var dateFrom = (from ?? DateTime.Today.AddDays(-30)).Date;
        var dateTo   = (to   ?? DateTime.Today).Date;

        var scoped = await ScopedOutletsAsync();
        var scopedIds = await scoped.Select(o => o.OutletID).ToListAsync();

        var query = _db.DailySheets
            .Include(ds => ds.Outlet)
            .Where(ds => scopedIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo);

        // This narrows the scoped set and never widens it, so an outlet outside the
        // administrator's scope yields no rows.
        if (outletId.HasValue)
            query = query.Where(ds => ds.OutletID == outletId.Value);

        var rows = await query
            .GroupBy(ds => new { ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new GrossProfitRow
            {
                OutletName     = g.Key.OutletName,
                TotalSalesAmt  = g.Sum(ds => (ds.RetailSaleAmount) + (ds.WholeSaleAmount)),
                TotalCost      = g.Sum(ds => (ds.RetailSaleQty + ds.WholesaleQty) * ds.PurchaseRate),
            })
            .OrderByDescending(r => r.TotalSalesAmt)
            .ToListAsync();

        return View(new GrossProfitViewModel
        {
            OutletID = outletId,
            DateFrom = dateFrom,
            DateTo   = dateTo,
            Rows     = rows,
        });
    }
}
