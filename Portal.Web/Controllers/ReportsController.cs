/*
 * Serves admin reports over invoices, daily stock sheets, cash entries and stock transfers, each
 * as a GET action that fills a view model. Every action first asks ScopedOutletsAsync for the
 * outlets the signed-in user may see. It turns those into a list of outlet IDs and uses the list
 * as a filter in every database query. Most actions default an open date range to the first of the
 * current month through today. They aggregate per outlet or per brand in the database, then join
 * the results in memory against outlet or brand names, treating a missing aggregate as zero.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Domain.Enums;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

/// <summary>
/// Admin reports module. Group/Platform super admins only. All queries are
/// limited to the outlets the caller may see.
/// </summary>
[Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
public class ReportsController : Controller
{
    // --------------- shared helpers ---------------

    /// <summary>
    /// Outlets visible to the caller: every outlet for platform super admins,
    /// otherwise only the outlets of the caller's group.
    /// </summary>
    private async Task<IQueryable<OutletMaster>> ScopedOutletsAsync()
    {
        // The signed-in user is loaded first because both the role check and the group filter
        // below need the user record, not just the claims principal.
        var caller = await _users.GetUserAsync(User);
        // The query is only composed here, not run; each caller adds its own projection and runs
        // it, so the Include of Group matters only to callers that materialize whole outlet
        // entities.
        IQueryable<OutletMaster> q = _db.Outlets.Include(o => o.Group);

        // Platform super admins see all outlets with no further filter.
        if (_users.IsInRoleAsync(caller!, RoleNames.PlatformSuperAdmin).Result)
        {
            return q;
        }

        // A caller without a group gets an always-false filter, so the ID list every report builds
        // is empty and every report shows no rows.
        if (caller!.GroupID is null)
        {
            return q.Where(_ => false);
        }

        // Otherwise only outlets whose GroupID equals the caller's group are kept.
        return q.Where(o => o.GroupID == caller.GroupID);
    }

    // --------------- Purchase Summary ---------------

    [HttpGet]
    public async Task<IActionResult> PurchaseSummary(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Purchase Summary Report";
        ViewData["ActiveNav"] = "Reports";

        var scoped = await ScopedOutletsAsync();
        // Outlet IDs are materialized into a list so the queries below can translate Contains into
        // an IN filter.
        var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();
        await LoadOutletFilterAsync(outletId);

        // An absent from date defaults to the first day of the current month; .Date drops any time
        // part, e.g. a from value at 14:30 on day 10 becomes midnight on day 10.
        var dateFrom = (from ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        // The upper bound is also truncated to midnight and compared with <=, so the range
        // includes both ends at day granularity.
        var dateTo = (to ?? DateTime.Today).Date;

        // Rows must lie in the caller's scope, inside the date range and, when outletId is given,
        // at that outlet; a null outletId keeps all scoped outlets. Newest invoices come first and
        // each row carries only the fields the view shows.
        var rows = await _db.Invoices
            .Include(i => i.Supplier)
            .Include(i => i.Outlet)
            .Where(i => scopedOutletIds.Contains(i.OutletID)
                        && i.InvoiceDate >= dateFrom
                        && i.InvoiceDate <= dateTo
                        && (outletId == null || i.OutletID == outletId))
            .OrderByDescending(i => i.InvoiceDate)
            .Select(i => new PurchaseSummaryRow
            {
                InvoiceNo = i.InvoiceNo,
                InvoiceDate = i.InvoiceDate,
                OutletName = i.Outlet.OutletName,
                SupplierName = i.Supplier.SupplierName,
                NetAmount = i.NetAmount,
            })
            .ToListAsync();

        // The echoed filter values let the view refill its form with the effective dates,
        // defaulted ones included.
        return View(new PurchaseSummaryViewModel
        {
            OutletID = outletId,
            FromDate = dateFrom,
            ToDate = dateTo,
            Rows = rows,
        });
    }

    // --------------- Gross Profit ---------------

    [HttpGet]
    public async Task<IActionResult> GrossProfit(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Gross Profit Report";
        ViewData["ActiveNav"] = "Reports";

        var scoped = await ScopedOutletsAsync();
        var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();
        await LoadOutletFilterAsync(outletId);

        var dateFrom = (from ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        var dateTo = (to ?? DateTime.Today).Date;

        // Purchases are summed per outlet in the database, narrowed by outletId when one is given.
        var purchases = await _db.Invoices
            .Where(i => scopedOutletIds.Contains(i.OutletID)
                        && i.InvoiceDate >= dateFrom
                        && i.InvoiceDate <= dateTo
                        && (outletId == null || i.OutletID == outletId))
            .GroupBy(i => i.OutletID)
            .Select(g => new { OutletID = g.Key, Amount = g.Sum(i => i.NetAmount) })
            .ToListAsync();

        // Sales sums are not narrowed by outletId, but only outlets in outletNames get rows, so
        // other outlets drop out in the join below.
        var sales = await _db.DailySheets
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo)
            .GroupBy(ds => ds.OutletID)
            .Select(g => new { OutletID = g.Key, WS = g.Sum(ds => ds.WholeSaleAmount), RT = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // This list decides which outlets can appear, so the outletId test here is what limits the
        // report to one outlet.
        var outletNames = await _db.Outlets
            .Where(o => scopedOutletIds.Contains(o.OutletID) && (outletId == null || o.OutletID == outletId))
            .Select(o => new { o.OutletID, o.OutletName })
            .ToListAsync();

        // Each outlet is joined in memory with its purchase and sales aggregates, a missing
        // aggregate counting as zero. An outlet is kept when its purchases are positive or either
        // sales total is non-zero. Example: wholesale 1000, retail 500 and purchases 1200 give
        // gross profit (1000 + 500) - 1200 = 300.
        var rows = (from o in outletNames
                    let p = purchases.FirstOrDefault(x => x.OutletID == o.OutletID)
                    let s = sales.FirstOrDefault(x => x.OutletID == o.OutletID)
                    let purAmt = p?.Amount ?? 0m
                    let wsAmt = s?.WS ?? 0m
                    let rtAmt = s?.RT ?? 0m
                    where purAmt > 0 || wsAmt != 0 || rtAmt != 0
                    select new GrossProfitRow
                    {
                        OutletName = o.OutletName,
                        TotalPurchaseAmt = purAmt,
                        TotalWholesaleAmt = wsAmt,
                        TotalRetailAmt = rtAmt,
                        GrossProfit = (wsAmt + rtAmt) - purAmt,
                    })
                    .OrderBy(r => r.OutletName)
                    .ToList();

        return View(new GrossProfitViewModel
        {
            OutletID = outletId,
            FromDate = dateFrom,
            ToDate = dateTo,
            Rows = rows,
        });
    }

    // --------------- Net Profit ---------------

    [HttpGet]
    public async Task<IActionResult> NetProfit(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Net Profit Report";
        ViewData["ActiveNav"] = "Reports";

        var scoped = await ScopedOutletsAsync();
        var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();
        await LoadOutletFilterAsync(outletId);

        var dateFrom = (from ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        var dateTo = (to ?? DateTime.Today).Date;

        // Purchases, sales and outlet names are built the same way as in GrossProfit, with the
        // same zero defaults and the same rule for which outlets are kept.
        var purchases = await _db.Invoices
            .Where(i => scopedOutletIds.Contains(i.OutletID)
                        && i.InvoiceDate >= dateFrom
                        && i.InvoiceDate <= dateTo
                        && (outletId == null || i.OutletID == outletId))
            .GroupBy(i => i.OutletID)
            .Select(g => new { OutletID = g.Key, Amount = g.Sum(i => i.NetAmount) })
            .ToListAsync();

        var sales = await _db.DailySheets
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo)
            .GroupBy(ds => ds.OutletID)
            .Select(g => new { OutletID = g.Key, WS = g.Sum(ds => ds.WholeSaleAmount), RT = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // Cash entry amounts are summed per outlet as that outlet's expenses for the range.
        var expenses = await _db.CashEntries
            .Where(e => scopedOutletIds.Contains(e.OutletID) && e.EntryDate >= dateFrom && e.EntryDate <= dateTo)
            .GroupBy(e => e.OutletID)
            .Select(g => new { OutletID = g.Key, Expenses = g.Sum(e => e.Amount) })
            .ToListAsync();

        // GroupBy yields one entry per outlet, so ToDictionary meets no duplicate keys.
        var expensesByOutlet = expenses.ToDictionary(x => x.OutletID, x => x.Expenses);

        var outletNames = await _db.Outlets
            .Where(o => scopedOutletIds.Contains(o.OutletID) && (outletId == null || o.OutletID == outletId))
            .Select(o => new { o.OutletID, o.OutletName })
            .ToListAsync();

        // AROED is total sales minus purchases, the same figure GrossProfit reports as gross
        // profit. OutletID is carried in the anonymous row so expenses can be looked up in the
        // next step.
        var rows = (from o in outletNames
                    let p = purchases.FirstOrDefault(x => x.OutletID == o.OutletID)
                    let s = sales.FirstOrDefault(x => x.OutletID == o.OutletID)
                    let purAmt = p?.Amount ?? 0m
                    let wsAmt = s?.WS ?? 0m
                    let rtAmt = s?.RT ?? 0m
                    where purAmt > 0 || wsAmt != 0 || rtAmt != 0
                    select new
                    {
                        o.OutletID,
                        OutletName = o.OutletName,
                        TotalSalesAmt = wsAmt + rtAmt,
                        TotalCost = purAmt,
                        AROED = (wsAmt + rtAmt) - purAmt,
                    })
                    .ToList();

        // Outlets without cash entries get 0 expenses. Outlets with cash entries but no purchases
        // or sales were dropped above, so their expenses are not shown. Rows are sorted by total
        // sales, highest first.
        var netRows = rows
            .Select(r => new NetProfitRow
            {
                OutletName = r.OutletName,
                TotalSalesAmt = r.TotalSalesAmt,
                TotalCost = r.TotalCost,
                AROED = r.AROED,
                Expenses = expensesByOutlet.TryGetValue(r.OutletID, out var outletExpenses) ? outletExpenses : 0m,
            })
            .OrderByDescending(r => r.TotalSalesAmt)
            .ToList();

        return View(new NetProfitViewModel
        {
            OutletID = outletId,
            FromDate = dateFrom,
            ToDate = dateTo,
            NetProfitRows = netRows,
        });
    }

    // --------------- Monthly Statement ---------------

    [HttpGet]
    public async Task<IActionResult> MonthlyStatement(int? outletId, int? year, int? month)
    {
        ViewData["Title"] = "Monthly Statement";
        ViewData["ActiveNav"] = "Reports";

        var scoped = await ScopedOutletsAsync();
        var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();
        await LoadOutletFilterAsync(outletId);

        // Missing year or month fall back to today's; month must be 1 to 12 for the DateTime
        // constructor below.
        int year0 = year ?? DateTime.Today.Year;
        int month0 = month ?? DateTime.Today.Month;

        var monthStart = new DateTime(year0, month0, 1);
        // monthEnd is the last calendar day: for month 4, adding one month gives day 1 of month 5
        // and subtracting one day gives day 30 of month 4.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        // Purchases and sales cover the whole month inclusively and are not narrowed by outletId;
        // the outlets list below limits which ones appear.
        var purchases = await _db.Invoices
            .Where(i => scopedOutletIds.Contains(i.OutletID) && i.InvoiceDate >= monthStart && i.InvoiceDate <= monthEnd)
            .GroupBy(i => i.OutletID)
            .Select(g => new { OutletID = g.Key, Amount = g.Sum(i => i.NetAmount) })
            .ToListAsync();

        var sales = await _db.DailySheets
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate >= monthStart && ds.EntryDate <= monthEnd)
            .GroupBy(ds => ds.OutletID)
            .Select(g => new { OutletID = g.Key, WS = g.Sum(ds => ds.WholeSaleAmount), RT = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // Closing stock snapshot uses month-end rows.
        var closing = await _db.DailySheets
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate == monthEnd)
            .ToListAsync();

        // Every scoped outlet, or just outletId, gets a row even with no activity; unlike
        // GrossProfit there is no filter on all-zero rows.
        var outlets = await _db.Outlets
            .Where(o => scopedOutletIds.Contains(o.OutletID) && (outletId == null || o.OutletID == outletId))
            .Select(o => new { o.OutletID, o.OutletName })
            .ToListAsync();

        // Closing value per outlet is the sum of ClosingStock times PurchaseRate over its
        // month-end sheets; e.g. 10 at 50 and 4 at 200 give 500 + 800 = 1300. Outlets without a
        // month-end sheet show 0.
        var closingValueByOutlet = closing
            .GroupBy(ds => ds.OutletID)
            .ToDictionary(g => g.Key, g => g.Sum(ds => ds.ClosingStock * ds.PurchaseRate));

        // Purchases are looked up twice below, for gross profit and for the purchase column, so
        // they are keyed by outlet ID.
        var purchaseByOutlet = purchases.ToDictionary(p => p.OutletID, p => p.Amount);

        // Gross profit is sales minus purchases with missing values as zero; the second projection
        // adds the purchase total and the closing value to each row.
        var rows = (from o in outlets
                    let s = sales.FirstOrDefault(x => x.OutletID == o.OutletID)
                    let wsAmt = s?.WS ?? 0m
                    let rtAmt = s?.RT ?? 0m
                    select new
                    {
                        o.OutletID,
                        OutletName = o.OutletName,
                        TotalWholesaleAmt = wsAmt,
                        TotalRetailAmt = rtAmt,
                        GrossProfit = (wsAmt + rtAmt) - (purchaseByOutlet.TryGetValue(o.OutletID, out var p2) ? p2 : 0m),
                    })
                    .Select(r => new MonthlyStatementRow
                    {
                        OutletName = r.OutletName,
                        TotalPurchaseAmt = purchaseByOutlet.TryGetValue(r.OutletID, out var pp) ? pp : 0m,
                        TotalWholesaleAmt = r.TotalWholesaleAmt,
                        TotalRetailAmt = r.TotalRetailAmt,
                        GrossProfit = r.GrossProfit,
                        ClosingStockValue = closingValueByOutlet.TryGetValue(r.OutletID, out var cs) ? cs : 0m,
                    })
                    .OrderBy(r => r.OutletName)
                    .ToList();

        // Year and Month are the effective values, defaults included.
        return View(new MonthlyStatementViewModel
        {
            OutletID = outletId,
            Year = year0,
            Month = month0,
            Rows = rows,
        });
    }

    // --------------- Item-wise Closing Stock ---------------

    [HttpGet]
    public async Task<IActionResult> ItemwiseClosingStock(int? outletId, DateTime? asOf)
    {
        ViewData["Title"] = "Item-wise Closing Stock";
        ViewData["ActiveNav"] = "Reports";

        var scoped = await ScopedOutletsAsync();
        var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();
        await LoadOutletFilterAsync(outletId);

        // Only sheets dated exactly on the as-of day are read, so a day with no sheet gives an
        // empty report rather than earlier stock.
        var asOfDate = (asOf ?? DateTime.Today).Date;

        // Outlet and Item with Brand are included because the row projection below reads them from
        // the loaded entities in memory.
        var sheets = await _db.DailySheets
            .Include(ds => ds.Outlet)
            .Include(ds => ds.Item).ThenInclude(i => i.Brand)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID)
                         && ds.EntryDate == asOfDate
                         && (outletId == null || ds.OutletID == outletId))
            .ToListAsync();

        // Item names join the brand name and bottle size, e.g. a brand name followed by 750ml; a
        // missing brand leaves only the size after a space. Stock value is closing quantity times
        // purchase rate, e.g. 12 at 80 gives 960.
        var rows = sheets
            .Select(ds => new ItemwiseClosingStockRow
            {
                OutletName = ds.Outlet.OutletName,
                ItemName = $"{ds.Item.Brand?.BrandName} {ds.Item.BottleMl}ml",
                EntryDate = ds.EntryDate,
                ClosingStock = ds.ClosingStock,
                StockValue = ds.ClosingStock * ds.PurchaseRate,
            })
            .OrderBy(r => r.OutletName)
            .ThenBy(r => r.ItemName)
            .ToList();

        return View(new ItemwiseClosingStockViewModel
        {
            OutletID = outletId,
            AsOf = asOfDate,
            Rows = rows,
        });
    }

    // --------------- Group-wise Closing Stock ---------------

    [HttpGet]
    public async Task<IActionResult> GroupwiseClosingStock(DateTime? asOf)
    {
        ViewData["Title"] = "Group-wise Closing Stock";
        ViewData["ActiveNav"] = "Reports";

        // This report takes no outlet parameter, so it covers every scoped outlet.
        var scoped = await ScopedOutletsAsync();
        var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();
        var asOfDate = (asOf ?? DateTime.Today).Date;

        // Outlet and its Group are included because the grouping below runs in memory on the
        // loaded entities.
        var sheets = await _db.DailySheets
            .Include(ds => ds.Outlet).ThenInclude(o => o.Group)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate == asOfDate)
            .ToListAsync();

        // The key holds the outlet ID, so each group is one outlet's sheets for the day; the group
        // name is Unknown when the outlet has no group. Quantity and value are summed per outlet,
        // and rows sort by group, then outlet.
        var rows = sheets
            .GroupBy(ds => new { ds.Outlet.GroupID, GroupName = ds.Outlet.Group?.GroupName ?? "Unknown", ds.OutletID, ds.Outlet.OutletName })
            .Select(g => new GroupwiseClosingStockRow
            {
                GroupName = g.Key.GroupName,
                OutletName = g.Key.OutletName,
                TotalQty = g.Sum(ds => ds.ClosingStock),
                TotalValue = g.Sum(ds => ds.ClosingStock * ds.PurchaseRate),
            })
            .OrderBy(r => r.GroupName)
            .ThenBy(r => r.OutletName)
            .ToList();

        return View(new GroupwiseClosingStockViewModel
        {
            AsOf = asOfDate,
            Rows = rows,
        });
    }

    // --------------- Transaction Summary ---------------

    [HttpGet]
    public async Task<IActionResult> TransactionSummary(int? outletId, DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Transaction Summary";
        ViewData["ActiveNav"] = "Reports";

        // Outlets are materialized as entities here because their names are needed for the rows at
        // the end.
        var outlets = await (await ScopedOutletsAsync()).ToListAsync();
        var scopedOutletIds = outlets.Select(o => o.OutletID).ToList();
        await LoadOutletFilterAsync(outletId);

        // When an outlet is picked, the ID list shrinks to that one outlet if it is in scope; an
        // out-of-scope ID leaves the list empty.
        if (outletId.HasValue)
        {
            scopedOutletIds = scopedOutletIds.Where(id => id == outletId.Value).ToList();
        }

        var dateFrom = (from ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        var dateTo = (to ?? DateTime.Today).Date;

        // Purchases give both an invoice count and an amount per outlet.
        var purchases = await _db.Invoices
            .Where(i => scopedOutletIds.Contains(i.OutletID)
                        && i.InvoiceDate >= dateFrom
                        && i.InvoiceDate <= dateTo
                        && (outletId == null || i.OutletID == outletId))
            .GroupBy(i => i.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count(), Amount = g.Sum(i => i.NetAmount) })
            .ToListAsync();

        var dailySheets = await _db.DailySheets
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo)
            .GroupBy(ds => ds.OutletID)
            .Select(g => new { OutletID = g.Key, Wholesale = g.Sum(ds => ds.WholeSaleAmount), Retail = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // Each transfer is counted once for its source and once for its destination when each is
        // in scope, by concatenating the two projections before grouping. A transfer between two
        // scoped outlets therefore counts for both.
        var transfers = await _db.StockTransfers
            .Where(t => scopedOutletIds.Contains(t.FromOutletID) && t.TransferDate >= dateFrom && t.TransferDate <= dateTo)
            .Select(t => new { OutletID = t.FromOutletID })
            .Concat(_db.StockTransfers
                .Where(t => scopedOutletIds.Contains(t.ToOutletID) && t.TransferDate >= dateFrom && t.TransferDate <= dateTo)
                .Select(t => new { OutletID = t.ToOutletID }))
            .GroupBy(t => t.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count() })
            .ToListAsync();

        // Cash entries are only counted here, not summed.
        var cashEntries = await _db.CashEntries
            .Where(e => scopedOutletIds.Contains(e.OutletID) && e.EntryDate >= dateFrom && e.EntryDate <= dateTo)
            .GroupBy(e => e.OutletID)
            .Select(g => new { OutletID = g.Key, Count = g.Count() })
            .ToListAsync();

        // Outlets whose counts and sales amounts are all zero are dropped; purchase amount is not
        // tested on its own, but any purchase also makes the count above zero.
        var rows = outlets
            .Where(o => scopedOutletIds.Contains(o.OutletID))
            .Select(o => new TransactionSummaryRow
            {
                OutletName = o.OutletName,
                PurchaseCount = purchases.FirstOrDefault(p => p.OutletID == o.OutletID)?.Count ?? 0,
                PurchaseAmt = purchases.FirstOrDefault(p => p.OutletID == o.OutletID)?.Amount ?? 0m,
                WholesaleAmt = dailySheets.FirstOrDefault(d => d.OutletID == o.OutletID)?.Wholesale ?? 0m,
                RetailAmt = dailySheets.FirstOrDefault(d => d.OutletID == o.OutletID)?.Retail ?? 0m,
                StockTransferCount = transfers.FirstOrDefault(t => t.OutletID == o.OutletID)?.Count ?? 0,
                CashEntryCount = cashEntries.FirstOrDefault(c => c.OutletID == o.OutletID)?.Count ?? 0,
            })
            .Where(r => r.PurchaseCount > 0 || r.WholesaleAmt > 0m || r.RetailAmt > 0m
                         || r.StockTransferCount > 0 || r.CashEntryCount > 0)
            .OrderBy(r => r.OutletName)
            .ToList();

        return View(new TransactionSummaryViewModel
        {
            OutletID = outletId,
            FromDate = dateFrom,
            ToDate = dateTo,
            Rows = rows,
        });
    }

    // --------------- Brand-wise Report ---------------

    [HttpGet]
    public async Task<IActionResult> BrandwiseReport(DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Brand-wise Report";
        ViewData["ActiveNav"] = "Reports";

        // The brand report has no outlet filter and spans every scoped outlet.
        var scopedOutletIds = await (await ScopedOutletsAsync()).Select(o => o.OutletID).ToListAsync();

        var dateFrom = (from ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        var dateTo = (to ?? DateTime.Today).Date;

        // Invoice lines are filtered through their invoice for scope and date. Purchased quantity
        // is then summed per brand name, and lines whose brand name comes out null fall under
        // Unknown.
        var purchaseByBrand = await _db.InvoiceItems
            .Include(ii => ii.Item).ThenInclude(i => i.Brand)
            .Where(ii => ii.Invoice != null
                         && scopedOutletIds.Contains(ii.Invoice.OutletID)
                         && ii.Invoice.InvoiceDate >= dateFrom
                         && ii.Invoice.InvoiceDate <= dateTo)
            .GroupBy(ii => ii.Item.Brand!.BrandName ?? "Unknown")
            .Select(g => new { BrandName = g.Key, Qty = g.Sum(ii => ii.Quantity) })
            .ToListAsync();

        // Sales amounts use the same brand-name key so the two lists can be matched by name.
        var salesByBrand = await _db.DailySheets
            .Include(ds => ds.Item).ThenInclude(i => i.Brand)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo)
            .GroupBy(ds => ds.Item.Brand!.BrandName ?? "Unknown")
            .Select(g => new { BrandName = g.Key, Wholesale = g.Sum(ds => ds.WholeSaleAmount), Retail = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // Closing stock uses only sheets dated exactly on the range's end date.
        var closingSheets = await _db.DailySheets
            .Include(ds => ds.Item).ThenInclude(i => i.Brand)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate == dateTo)
            .ToListAsync();

        // This grouping runs in memory; the Include of Item and Brand above makes the brand
        // reachable, with Unknown when none is loaded.
        var closingByBrand = closingSheets
            .GroupBy(ds => ds.Item.Brand?.BrandName ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.Sum(ds => ds.ClosingStock));

        // Only brands with purchases or sales in the range get rows; a brand with closing stock
        // alone is not listed.
        var brandNames = salesByBrand.Select(s => s.BrandName)
            .Union(purchaseByBrand.Select(p => p.BrandName))
            .Distinct();

        // Each brand's figures are looked up by name, zero when absent, and rows are ordered by
        // GrandTotal, largest first.
        var rows = brandNames
            .Select(name => new BrandwiseReportRow
            {
                BrandName = name,
                PurchaseQty = purchaseByBrand.FirstOrDefault(p => p.BrandName == name)?.Qty ?? 0m,
                TotalWholesaleAmt = salesByBrand.FirstOrDefault(s => s.BrandName == name)?.Wholesale ?? 0m,
                TotalRetailAmt = salesByBrand.FirstOrDefault(s => s.BrandName == name)?.Retail ?? 0m,
                ClosingStock = closingByBrand.TryGetValue(name, out var closingQty) ? closingQty : 0m,
            })
            .OrderByDescending(r => r.GrandTotal)
            .ToList();

        return View(new BrandwiseReportViewModel
        {
            FromDate = dateFrom,
            ToDate = dateTo,
            Rows = rows,
        });
    }

    // GET /Reports/StockSummary
    public async Task<IActionResult> StockSummary(DateTime? asOf)
    {
        ViewData["Title"]     = "Stock Summary";
        ViewData["ActiveNav"] = "Reports";

        // Adding one day to the truncated date gives midnight after the as-of day, so EntryDate <
        // cutoff keeps the whole as-of day whatever its time part.
        DateTime cutoff = (asOf ?? DateTime.Today).Date.AddDays(1); // include full day

        var scoped = await ScopedOutletsAsync();
        var scopedIds = await scoped.Select(o => o.OutletID).ToListAsync();

        // Every sheet before the cutoff is loaded, not just one day's, so the sums below span each
        // outlet's entire history up to that date.
        var sheets = await _db.DailySheets
            .Include(ds => ds.Outlet)
            .Where(ds => scopedIds.Contains(ds.OutletID) && ds.EntryDate < cutoff)
            .ToListAsync();

        // Quantities are summed per outlet over all those sheets; e.g. two sheets with closing
        // quantities 30 and 25 give 55.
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

        // AsOf echoes the request value, or today, without the time truncation used for the
        // cutoff.
        return View(new StockSummaryViewModel { AsOf = asOf ?? DateTime.Today, Rows = rows });
    }
}
