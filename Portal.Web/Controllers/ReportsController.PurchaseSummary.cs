/*
 * Builds the purchase summary report by limiting purchases to the caller's scoped active outlets
 * and a date window, then totalling them per outlet and brand for the view. ScopedOutletsAsync
 * supplies the outlet scope as a query, and the action loads its IDs before filtering.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

public partial class ReportsController : Controller
{
    public async Task<IActionResult> PurchaseSummary(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Purchase Summary";
        ViewData["ActiveNav"] = "Reports";
        await LoadOutletFilterAsync(outletId);

        // With no dates given on 15 March, the window runs from 13 February to 15 March, and both
        // ends are cut to midnight.
        var dateFrom = (from ?? DateTime.Today.AddDays(-30)).Date;
        var dateTo   = (to   ?? DateTime.Today).Date;

        var scopedOutlets = await ScopedOutletsAsync();
        var scopedOutletIds = await scopedOutlets.Select(o => o.OutletID).ToListAsync();

        // Both bounds are inclusive, but dateTo is midnight, so a purchase stamped later on the
        // last day falls outside.
        var query = _db.Purchases
            .Include(p => p.Outlet)
            .Include(p => p.Item).ThenInclude(i => i.Brand)
            .Where(p => scopedOutletIds.Contains(p.OutletID)
                     && p.PurchaseDate >= dateFrom
                     && p.PurchaseDate <= dateTo);

        // This only narrows the scope, so an outlet outside it yields no rows.
        if (outletId.HasValue) query = query.Where(p => p.OutletID == outletId.Value);

        // Grouping is by name, so two outlets or brands that share a name merge into one row.
        var rows = await query
            .GroupBy(p => new { p.Outlet.OutletName, BrandName = p.Item.Brand.BrandName })
            .Select(g => new PurchaseSummaryRow
            {
                OutletName    = g.Key.OutletName,
                BrandName     = g.Key.BrandName,
                TotalBoxQty   = g.Sum(p => p.BoxQty),
                TotalBottlesQty = g.Sum(p => p.BottlesQty),
                TotalAmount   = g.Sum(p => p.Amount),
                TotalAROED    = g.Sum(p => p.AROED),
                TotalTCS      = g.Sum(p => p.TCS),
            })
            .OrderBy(r => r.OutletName)
            .ThenBy(r => r.BrandName)
            .ToListAsync();

        return View(new PurchaseSummaryViewModel
        {
            OutletID = outletId,
            DateFrom = dateFrom,
            DateTo   = dateTo,
            Rows     = rows
        });
    }

    // Returns active outlets scoped to the calling user.
    private async Task<IQueryable<OutletMaster>> ScopedOutletsAsync()
    {
        var q = _db.Outlets.Where(o => o.IsActive);
        // A GroupSuperAdmin sees the outlets of the user's GroupID; a user with no group (0) sees
        // none.
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            // A null caller or GroupID leaves the filter off, and other roles get every active
            // outlet.
            if (caller?.GroupID is int gid) q = q.Where(o => o.GroupID == gid);
        }
        return q;
    }
}
