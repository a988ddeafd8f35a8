/*
 * Builds a per-outlet activity summary for a date window. It resolves the outlets in the caller's
 * scope and optionally narrows them to one outlet. It then runs four grouped queries over
 * purchases, daily sheets, stock transfers and cash entries, and joins their results in memory
 * onto the outlet list. Outlets without activity are dropped, and the remaining rows are sorted by
 * name for the view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

public partial class ReportsController : Controller
{
    // GET /Reports/TransactionSummary?outletId=&from=&to=
    public async Task<IActionResult> TransactionSummary(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"]     = "Transaction Summary";
        ViewData["ActiveNav"] = "Reports";

        await LoadOutletFilterAsync(outletId);

        // Truncated to midnight on both ends; the filters below run up to midnight after dateTo, so
        // rows stamped at any time on the last day count. A from later than to yields no rows and
        // no error.
        var dateFrom = (from ?? DateTime.Today.AddDays(-30)).Date;
        // With no parameters the window runs from today minus 30 days through today, which is 31
        // calendar days inclusive.
        var dateTo   = (to   ?? DateTime.Today).Date;

        // Outlets are materialised once. Their ids drive the database filters, and the same
        // entities supply the names for the rows.
        var scopedOutlets = await (await ScopedOutletsAsync()).ToListAsync();

        // If outletId is outside the scope, the narrowed list becomes empty, so every query
        // matches nothing and the report shows no rows rather than an error.
        var scopedOutletIds = scopedOutlets
            .Select(o => o.OutletID)
            .ToList();

        // Narrow to a specific outlet if requested (must be within scope)
        if (outletId.HasValue)
            scopedOutletIds = scopedOutletIds.Where(id => id == outletId.Value).ToList();

        // ── Aggregate per outlet ──────────────────────────────────────────────

        var purchases = await _db.Purchases
            .Where(p => scopedOutletIds.Contains(p.OutletID)
                     && p.PurchaseDate >= dateFrom
                     && p.PurchaseDate < dateTo.AddDays(1))
            .GroupBy(p => p.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count(), Amount = g.Sum(p => p.Amount) })
            .ToListAsync();

        // Like the purchase query, this one groups in the database, so an outlet with no matching
        // rows in this table gets no entry at all.
        var dailySheets = await _db.DailySheets
            .Where(ds => scopedOutletIds.Contains(ds.OutletID)
                      && ds.EntryDate >= dateFrom
                      && ds.EntryDate < dateTo.AddDays(1))
            .GroupBy(ds => ds.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count(), Wholesale = g.Sum(ds => ds.WholeSaleAmount), Retail = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // Transfers and cash entries are only counted; no amounts are summed for them.
        var transfers = await _db.StockTransfers
            .Where(t => scopedOutletIds.Contains(t.OutletID)
                     && t.TransferDate >= dateFrom
                     && t.TransferDate < dateTo.AddDays(1))
            .GroupBy(t => t.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count() })
            .ToListAsync();

        var cashEntries = await _db.CashEntries
            .Where(c => scopedOutletIds.Contains(c.OutletID)
                     && c.EntryDate >= dateFrom
                     && c.EntryDate < dateTo.AddDays(1))
            .GroupBy(c => c.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count() })
            .ToListAsync();

        // Build rows from outlets that have at least one transaction
        var rows = scopedOutlets
            .Where(o => scopedOutletIds.Contains(o.OutletID))
            .Select(outlet =>
            {
                var outletIdKey = outlet.OutletID;
                // Each lookup is a linear scan of a small in-memory list. A missing group yields
                // null, which the initialiser turns into zero. For example, an outlet with
                // purchases but no transfers gets StockTransferCount 0.
                var pur      = purchases.FirstOrDefault(p => p.OutletID == outletIdKey);
                var ds       = dailySheets.FirstOrDefault(d => d.OutletID == outletIdKey);
                var tf       = transfers.FirstOrDefault(t => t.OutletID == outletIdKey);
                var ce       = cashEntries.FirstOrDefault(c => c.OutletID == outletIdKey);

                return new TransactionSummaryRow
                {
                    OutletID          = outletIdKey,
                    OutletName        = outlet?.OutletName ?? $"Outlet {outletIdKey}",
                    PurchaseCount     = pur?.Count    ?? 0,
                    PurchaseAmt       = pur?.Amount   ?? 0,
                    DailySheetCount   = ds?.Count     ?? 0,
                    WholesaleAmt      = ds?.Wholesale ?? 0,
                    RetailAmt         = ds?.Retail    ?? 0,
                    StockTransferCount = tf?.Count    ?? 0,
                    CashEntryCount    = ce?.Count     ?? 0,
                };
            })
            .Where(r => r.PurchaseCount > 0 || r.WholesaleAmt > 0 || r.RetailAmt > 0
                     || r.StockTransferCount > 0 || r.CashEntryCount > 0)
            .OrderBy(r => r.OutletName)
            .ToList();

        // DateFrom and DateTo are the normalised midnight values, so the view shows the defaults
        // when the request omitted them. OutletID echoes the request as given.
        return View(new TransactionSummaryViewModel
        {
            OutletID  = outletId,
            DateFrom  = dateFrom,
            DateTo    = dateTo,
            Rows      = rows,
        });
    }
}
