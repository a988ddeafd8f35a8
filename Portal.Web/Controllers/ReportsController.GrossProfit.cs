/*
 * Reports each outlet's sales and cost over a date range, limited to the outlets the signed-in
 * administrator may see. It fills the outlet filter, resolves the scoped outlet IDs, sums the
 * daily sheets per outlet and returns the rows with the highest sales first.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

public partial class ReportsController : Controller
{
    // GET /Reports/GrossProfit
    public async Task<IActionResult> GrossProfit(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"]     = "Gross Profit";
        ViewData["ActiveNav"] = "Reports";

        await LoadOutletFilterAsync(outletId);

        // Both bounds are whole days and inclusive: with no dates given, a request on day D covers
        // D minus 30 through D, which is 31 days.
        var dateFrom = (from ?? DateTime.Today.AddDays(-30)).Date;
        var dateTo   = (to   ?? DateTime.Today).Date;

        var scoped = await ScopedOutletsAsync();
        // The IDs are read into a list first, so the sheet query filters on a plain list of outlet
        // IDs.
        var scopedIds = await scoped.Select(o => o.OutletID).ToListAsync();

        var query = _db.DailySheets
            .Include(ds => ds.Outlet)
            .Where(ds => scopedIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo);

        // This narrows the scoped set and never widens it, so an outlet outside the
        // administrator's scope yields no rows.
        if (outletId.HasValue)
            query = query.Where(ds => ds.OutletID == outletId.Value);

        // Grouping on the ID as well as the name keeps two outlets of the same name apart, and an
        // outlet with no sheets in the range gets no row. Cost uses each sheet's own purchase
        // rate: a sheet with 10 retail and 2 wholesale at rate 50 adds 600.
        var rows = await query
            .GroupBy(ds => new { ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new GrossProfitRow
            {
                OutletName     = g.Key.OutletName,
                TotalSalesAmt  = g.Sum(ds => ds.RetailSaleAmount + ds.WholeSaleAmount),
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
