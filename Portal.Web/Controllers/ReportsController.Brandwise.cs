/*
 * Builds a per-brand report over a date range for the outlets the current user is scoped to. Sales
 * and purchases are summed per brand in the database. Closing stock takes each outlet-item pair's
 * latest daily sheet up to the end date and is totalled per brand in memory. The three results are
 * merged by brand name into rows, sorted by grand total and passed to the view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers;

public partial class ReportsController : Controller
{
    public async Task<IActionResult> Brandwise(DateTime? from, DateTime? to)
    {
        ViewData["Title"] = "Brandwise Report";
        ViewData["ActiveNav"] = "Reports";

        // Both bounds are truncated to midnight, and with no arguments the range runs from 30 days
        // before today through today.
        var dateFrom = (from ?? DateTime.Today.AddDays(-30)).Date;
        var dateTo = (to ?? DateTime.Today).Date;

        var scopedOutlets = (await ScopedOutletsAsync()).Select(o => o.OutletID);
        // The outlet IDs are loaded once into a list so that each of the three queries below can
        // filter with Contains.
        var scopedOutletIds = await scopedOutlets.ToListAsync();

        // Sales by Brand
        var salesByBrand = await _db.DailySheets
            .Include(ds => ds.Item).ThenInclude(i => i.Brand)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate >= dateFrom && ds.EntryDate <= dateTo)
            .GroupBy(ds => ds.Item.Brand.BrandName)
            .Select(g => new { BrandName = g.Key, Wholesale = g.Sum(ds => ds.WholeSaleAmount), Retail = g.Sum(ds => ds.RetailSaleAmount) })
            .ToListAsync();

        // Purchase by Brand
        var purchaseByBrand = await _db.Purchases
            .Include(p => p.Item).ThenInclude(i => i.Brand)
            .Where(p => scopedOutletIds.Contains(p.OutletID) && p.PurchaseDate >= dateFrom && p.PurchaseDate <= dateTo)
            .GroupBy(p => p.Item.Brand.BrandName)
            .Select(g => new { BrandName = g.Key, Qty = g.Sum(p => (p.BoxQty * 12) + p.BottlesQty) })
            .ToListAsync();

        // Closing Stock by Brand (latest DailySheet per outlet-item pair)
        var latestDailySheets = await _db.DailySheets
            .Include(ds => ds.Item).ThenInclude(i => i.Brand)
            .Where(ds => scopedOutletIds.Contains(ds.OutletID) && ds.EntryDate <= dateTo)
            .GroupBy(ds => new { ds.OutletID, ds.ItemID })
            .Select(g => g.OrderByDescending(ds => ds.EntryDate).First())
            .ToListAsync();

        // Sheets whose item has no brand are totalled under "Unknown".
        var closingByBrand = latestDailySheets
            .GroupBy(ds => ds.Item.Brand?.BrandName ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.Sum(ds => ds.ClosingStock));

        // Merge into report model
        var allBrands = salesByBrand.Select(s => s.BrandName)
            .Union(purchaseByBrand.Select(p => p.BrandName))
            .Distinct();

        // Only brands with sales or purchases in the range get a row, so a brand with closing
        // stock alone is left out. Purchase quantity counts a box as 12 bottles, so 2 boxes and 3
        // bottles give 27.
        var rows = allBrands.Select(brand =>
        {
            var sale = salesByBrand.FirstOrDefault(s => s.BrandName == brand);
            var purchase = purchaseByBrand.FirstOrDefault(p => p.BrandName == brand);
            // A brand with no closing entry leaves closingStock at its default of zero.
            closingByBrand.TryGetValue(brand, out var closingStock);
            var wholesale = sale?.Wholesale ?? 0;
            var retail = sale?.Retail ?? 0;
            var purchaseQty = purchase?.Qty ?? 0;
            return new BrandwiseReportRow
            {
                BrandName = brand,
                TotalWholesaleAmt = wholesale,
                TotalRetailAmt = retail,
                PurchaseQty = purchaseQty,
                ClosingStock = closingStock
            };
        })
        .OrderByDescending(r => r.GrandTotal)
        .ToList();

        return View(new BrandwiseReportViewModel
        {
            DateFrom = dateFrom,
            DateTo = dateTo,
            Rows = rows
        });
    }
}
