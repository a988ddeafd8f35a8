/*
 * Builds three date-range reports over daily sheets for the signed-in user's group, reading
 * through the uow repositories and the _context DbContext. Each action turns an optional from/to
 * pair into whole days, defaulting to the last seven days and swapping a reversed pair. It then
 * loads the active outlets whose CompanyMasterId equals the group id, collects the ids of sheets
 * in range for those outlets, and aggregates the sheets' entries per row. daily and dailybreakdown
 * pass per-row sale and stock totals to the view, with the range and counts in ViewBag.
 * dailydetails builds a keyed matrix of five value columns per row plus column totals.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using Portal.Web.Security;
using Portal.Web.Models;
using Portal.Infrastructure.Data;
using Portal.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Portal.Web.Controllers;

[Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
public partial class ReportsController : Controller
{
    /// <summary>
    /// Reports summed sale and stock per row, but only for rows in groups 2 and 3.
    /// </summary>
    public async Task<IActionResult> daily(DateTime? from, DateTime? to)
    {
        // With no arguments on a given day D, the range is D-6 through D inclusive, seven days;
        // .Date drops any time part so both bounds are whole days.
        DateTime startBon = from?.Date ?? DateTime.Today.AddDays(-6);
        DateTime endBon = to?.Date ?? DateTime.Today;
        
        // A reversed pair is swapped, so from=10th and to=3rd covers the 3rd through the 10th.
        if (endBon < startBon) {
            var temp = startBon;
            startBon = endBon;
            endBon = temp;
        }

        // Without a group id the filter looks for outlets whose CompanyMasterId is 0.
        int groupId = User.GetGroupId() ?? 0;

        var outletsQuery = await uow.OutletMasters.FindAsync(o => o.CompanyMasterId == groupId && o.IsActive);

        // Comparing BonDate.Date against both bounds includes a sheet dated any hour of endBon;
        // only sheets of the loaded outlets count.
        var sheetIds = await _context.DailySheets
            .Where(s => s.BonDate.Date >= startBon && s.BonDate.Date <= endBon && outletsQuery.Select(x => x.Id).Contains(s.OutletMasterId))
            .Select(s => s.Id)
            .ToListAsync();

        // A single grouped query sums SaleValue and StockValue per RowId over every chosen sheet;
        // a row with no entries is absent here and reported as 0 below.
        var totals = await _context.DailySheetEntries
            .Where(e => sheetIds.Contains(e.DailySheetId))
            .GroupBy(e => e.RowId)
            .Select(g => new {
                RowId = g.Key,
                Sale = g.Sum(x => x.SaleValue),
                Stock = g.Sum(x => x.StockValue)
            })
            .ToListAsync();

        var rows = await uow.DailySheetRows.GetAllAsync();
        foreach (var r in rows)
        {
            // Rows coded RIWAYAH_ID_ get a label built from SortOrder padded to two digits, so
            // SortOrder 3 shows as "Riwayah 03".
            if (r.RowCode.StartsWith("RIWAYAH_ID_")) r.Label = "Riwayah " + r.SortOrder.ToString("00");
        }

        // Group 2 rows come before group 3 rows, each group ordered by SortOrder.
        var ordered = rows.Where(r => r.RowGroup == 2 || r.RowGroup == 3).OrderBy(r => r.RowGroup).ThenBy(r => r.SortOrder).ToList();

        var list = new List<RowReportVm>();
        foreach(var r in ordered){
            // A row with no matching total gets 0 for both sale and value.
            var tot = totals.FirstOrDefault(t => t.RowId == r.Id);
            list.Add(new RowReportVm {
                RowId = r.Id,
                RowGroup = r.RowGroup,
                Code = r.RowCode,
                Label = r.Label,
                TotalSale = tot?.Sale ?? 0,
                TotalValue = tot?.Stock ?? 0
            });
        }

        ViewBag.From = startBon;
        ViewBag.To = endBon;
        // OutletCount counts active outlets in the group, whether or not they have sheets in
        // range.
        ViewBag.OutletCount = outletsQuery.Count();
        ViewBag.SheetCount = sheetIds.Count;
        return View(list);
    }

    /// <summary>
    /// Same totals as daily, but for every row, in the order GetAllAsync returns them, with stored
    /// labels.
    /// </summary>
    public async Task<IActionResult> dailybreakdown(DateTime? from, DateTime? to)
    {
        DateTime startBon = from?.Date ?? DateTime.Today.AddDays(-6);
        DateTime endBon = to?.Date ?? DateTime.Today;

        if (endBon < startBon) {
            var temp = startBon;
            startBon = endBon;
            endBon = temp;
        }

        int groupId = User.GetGroupId() ?? 0;
        var outletsQuery = await uow.OutletMasters.FindAsync(o => o.CompanyMasterId == groupId && o.IsActive);

        var sheetIds = await _context.DailySheets
            .Where(s => s.BonDate.Date >= startBon && s.BonDate.Date <= endBon && outletsQuery.Select(x => x.Id).Contains(s.OutletMasterId))
            .Select(s => s.Id)
            .ToListAsync();

        var totals = await _context.DailySheetEntries
            .Where(e => sheetIds.Contains(e.DailySheetId))
            .GroupBy(e => e.RowId)
            .Select(g => new {
                RowId = g.Key,
                Sale = g.Sum(x => x.SaleValue),
                Stock = g.Sum(x => x.StockValue)
            })
            .ToListAsync();

        var rows = await uow.DailySheetRows.GetAllAsync();

        var list = new List<RowReportVm>();
        foreach(var r in rows){
            var tot = totals.FirstOrDefault(t => t.RowId == r.Id);
            list.Add(new RowReportVm {
                RowId = r.Id,
                RowGroup = r.RowGroup,
                Code = r.RowCode,
                Label = r.Label,
                TotalSale = tot?.Sale ?? 0,
                TotalValue = tot?.Stock ?? 0
            });
        }

        ViewBag.From = startBon;
        ViewBag.To = endBon;
        ViewBag.OutletCount = outletsQuery.Count();
        ViewBag.SheetCount = sheetIds.Count;
        return View(list);
    }

    /// <summary>
    /// Builds the per-row, per-column matrix for the range together with the full ordered row list.
    /// </summary>
    public async Task<IActionResult> dailydetails(DateTime? from, DateTime? to)
    {
        DateTime startBon = from?.Date ?? DateTime.Today.AddDays(-6);
        DateTime endBon = to?.Date ?? DateTime.Today;
        
        if (endBon < startBon) {
            var temp = startBon;
            startBon = endBon;
            endBon = temp;
        }

        int groupId = User.GetGroupId() ?? 0;

        var outletsQuery = await uow.OutletMasters.FindAsync(o => o.CompanyMasterId == groupId && o.IsActive);

        var sheetIds = await _context.DailySheets
            .Where(s => s.BonDate.Date >= startBon && s.BonDate.Date <= endBon && outletsQuery.Select(x => x.Id).Contains(s.OutletMasterId))
            .Select(s => s.Id)
            .ToListAsync();

        // AllRows holds every row, including those skipped below, ordered by group then SortOrder.
        var ordered = await _context.DailySheetRows.OrderBy(r => r.RowGroup).ThenBy(r => r.SortOrder).ToListAsync();

        // Skipped rows stay in rowCodes; they have no matrix keys, so GetValueOrDefault adds 0 for
        // them.
        var rowCodes = ordered.Select(r => r.RowCode).ToList();
        // Columns are the five value columns of each row, which the totals loop then walks in that
        // order, summing each over every row code.
        var colCodes = new[] { "SALES", "STOCK", "EXPENSES", "WELFARE_FUND", "MA_YASIL_ZATH" }.ToList();

        // Keys take the form "{RowCode}_{column}", for example "X_SALES", with totals stored as
        // "TOTALS_{column}".
        var matrix = new Dictionary<string, decimal>();
        foreach (var r in ordered)
        {
            // Group 1 rows and rows coded NOTE_ get no matrix entries.
            if (r.RowGroup == 1 || r.RowCode.StartsWith("NOTE_")) continue;

            // The cast to decimal? lets a row with no entries sum to null, which ?? turns into 0.
            var valSales = await _context.DailySheetEntries.Where(e => sheetIds.Contains(e.DailySheetId) && e.RowId == r.Id).SumAsync(e => (decimal?)e.SaleValue) ?? 0;
            var valStock = await _context.DailySheetEntries.Where(e => sheetIds.Contains(e.DailySheetId) && e.RowId == r.Id).SumAsync(e => (decimal?)e.StockValue) ?? 0;
            var valExp = await _context.DailySheetEntries.Where(e => sheetIds.Contains(e.DailySheetId) && e.RowId == r.Id).SumAsync(e => (decimal?)e.Expenses) ?? 0;
            var valMa = await _context.DailySheetEntries.Where(e => sheetIds.Contains(e.DailySheetId) && e.RowId == r.Id).SumAsync(e => (decimal?)e.MaYasilZath) ?? 0;
            
            decimal welfareFund = 0;
            // Welfare fund applies only to FROM_719_SALE_5 and RIWAYAH_ID_ rows; for these it sums
            // DailySheetWelfareFunds amounts linked to this row's entries in range, and every
            // other row gets 0.
            if (r.RowCode == "FROM_719_SALE_5" || r.RowCode.StartsWith("RIWAYAH_ID_")) {
                var entryIdList = await _context.DailySheetEntries.Where(e => sheetIds.Contains(e.DailySheetId) && e.RowId == r.Id).Select(e => e.Id).ToListAsync();
                // With no entries the welfare query is skipped and the amount stays 0.
                if (entryIdList.Any()) welfareFund = await _context.DailySheetWelfareFunds.Where(w => entryIdList.Contains(w.DailySheetEntryId)).SumAsync(w => (decimal?)w.Amount) ?? 0;
            }

            matrix[$"{r.RowCode}_SALES"] = valSales;
            matrix[$"{r.RowCode}_STOCK"] = valStock;
            matrix[$"{r.RowCode}_EXPENSES"] = valExp;
            matrix[$"{r.RowCode}_WELFARE_FUND"] = welfareFund;
            matrix[$"{r.RowCode}_MA_YASIL_ZATH"] = valMa;
        }

        // Sum up columns for TOTALS
        foreach(var c in colCodes) {
            if(c == "EXPENSES" || c == "WELFARE_FUND" || c == "MA_YASIL_ZATH") {
                // Each total adds one column across all row codes, so SALES of 100 and 50 on two
                // rows gives TOTALS_SALES 150.
                matrix[$"TOTALS_{c}"] = rowCodes.Sum(r => matrix.GetValueOrDefault($"{r}_{c}"));
            } else {
                 matrix[$"TOTALS_{c}"] = rowCodes.Sum(r => matrix.GetValueOrDefault($"{r}_{c}"));
            }
        }

        var vm = new DailyDetailReportVm {
            From = startBon,
            To = endBon,
            OutletCount = outletsQuery.Count(),
            SheetCount = sheetIds.Count,
            AllRows = ordered,
            Matrix = matrix
        };

        return View(vm);
    }
}
