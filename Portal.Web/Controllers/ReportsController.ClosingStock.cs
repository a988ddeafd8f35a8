using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

[Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
public partial class ReportsController : Controller
{
    // ── Groupwise Closing Stock ──────────────────────────────────────────────

    /// <summary>
    /// Aggregates the latest entry per (Outlet, Item) among entries up to
    /// <paramref name="asOf"/> and summarises by outlet group and outlet.
    /// Scoped to outlets the current user can see.
    /// </summary>
    public async Task<IActionResult> GroupwiseClosingStock(DateTime? asOf)
    {
        ViewData["Title"] = "Groupwise Closing Stock";
        ViewData["ActiveNav"] = "Reports";

        // Only the date part is used, so a time of day in asOf is dropped and every entry on that
        // date counts.
        var effectiveDate = (asOf ?? DateTime.Today).Date;

        // The scoped outlet IDs are loaded first so the sheet query filters on a fixed list; with
        // no accessible outlets the report is empty.
        var scopedOutletIds = await (await ScopedOutletsAsync()).Select(o => o.OutletID).ToListAsync();

        // Fetch relevant DailySheets: entries up to the selected date, for accessible outlets.
        var sheets = await _db.DailySheets
            .Include(ds => ds.Outlet).ThenInclude(o => o.Group)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate <= effectiveDate)
            // Take the most recent entry per (Outlet, Item) pair.
            .GroupBy(ds => new { ds.OutletID, ds.ItemID })
            .Select(g => g.OrderByDescending(ds => ds.EntryDate).First())
            .ToListAsync();

        // Grouping by name as well as ID keeps both names on the key; TotalValue is computed per
        // row before summing, e.g. 10 × 50 + 4 × 80 = 820, not the qty total times an average
        // rate.
        var rows = sheets
            .GroupBy(ds => new { ds.Outlet.GroupID, ds.Outlet.Group.GroupName, ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new GroupwiseClosingStockRow
            {
                GroupName  = g.Key.GroupName,
                OutletName = g.Key.OutletName,
                TotalQty   = g.Sum(ds => ds.ClosingStock),
                TotalValue = g.Sum(ds => ds.ClosingStock * ds.PurchaseRate)
            })
            .OrderBy(r => r.GroupName)
            .ThenBy(r => r.OutletName)
            .ToList();

        // AsOfDate carries the effective date, so the view shows today when asOf was omitted.
        return View(new GroupwiseClosingStockViewModel
        {
            AsOfDate = effectiveDate,
            Rows     = rows
        });
    }

    // ── Itemwise Closing Stock ───────────────────────────────────────────────

    /// <summary>
    /// Shows the latest closing stock per (Outlet, Item) as of a given date,
    /// optionally filtered to a specific outlet. Scoped to accessible outlets.
    /// </summary>
    public async Task<IActionResult> ItemwiseClosingStock(int? outletId, DateTime? asOf)
    {
        ViewData["Title"] = "Itemwise Closing Stock";
        ViewData["ActiveNav"] = "Reports";

        // The filter list is loaded before the date and scope are worked out, independent of them.
        await LoadOutletFilterAsync(outletId);

        var effectiveDate = (asOf ?? DateTime.Today).Date;

        var scopedOutletIds = await (await ScopedOutletsAsync()).Select(o => o.OutletID).ToListAsync();

        var query = _db.DailySheets
            .Include(ds => ds.Outlet)
            .Include(ds => ds.Item).ThenInclude(i => i.Brand)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate <= effectiveDate);

        // This narrows the scoped set rather than replacing it, so an outletId outside the user's
        // scope yields no rows instead of exposing that outlet.
        if (outletId.HasValue)
            query = query.Where(ds => ds.OutletID == outletId.Value);

        // Most recent entry per (Outlet, Item) among the filtered set.
        var sheets = await query
            .GroupBy(ds => new { ds.OutletID, ds.ItemID })
            .Select(g => g.OrderByDescending(ds => ds.EntryDate).First())
            .ToListAsync();

        var rows = sheets
            .Select(ds => new ItemwiseClosingStockRow
            {
                OutletName    = ds.Outlet.OutletName,
                ItemName      = $"{ds.Item.Brand?.BrandName} {ds.Item.BottleMl}ml",
                EntryDate     = ds.EntryDate,
                ClosingStock  = ds.ClosingStock,
                StockValue    = ds.ClosingStock * ds.PurchaseRate
            })
            .OrderBy(r => r.OutletName)
            .ThenBy(r => r.ItemName)
            .ToList();

        return View(new ItemwiseClosingStockViewModel
        {
            OutletID = outletId,
            AsOfDate = effectiveDate,
            Rows     = rows
        });
    }
}
