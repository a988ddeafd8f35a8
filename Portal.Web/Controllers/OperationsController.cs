/*
 * Handles an outlet user's daily operations: the daily sheet, purchases, wholesale sales lines,
 * closing a day, cash, stock transfers and imported purchase history. Each action first loads the
 * signed-in user and reads their outlet. GET actions redirect home with an error message when no
 * outlet is assigned, and most POST actions return Forbid instead. Daily sheets hold one row per
 * item, and the closing quantity of the latest earlier sheet becomes the opening stock on the next
 * one. A closed sheet refuses further saves, and POST actions save once and then redirect to the
 * matching GET with the date formatted as yyyy-MM-dd.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers;

/// <summary>
/// The role check applies to every action here. The outlet check inside each action is an extra
/// condition on top of the role.
/// </summary>
[Authorize(Roles = "OutletUser")]
public class OperationsController : Controller
{
    // ── GET /Operations/DailySheet ────────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> DailySheet(DateTime? date)
    {
        ViewData["Title"] = "Daily Sheet";
        ViewData["ActiveNav"] = "DailySheet";

        var user = await _users.GetUserAsync(User);
        // The null-conditional test covers both a missing user and a user with no outlet, and both
        // cases take the same redirect.
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Daily Sheet is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var outletId   = user.OutletID.Value;
        // The time of day is dropped so the date matches stored sheet dates. With no date given,
        // it defaults to today.
        var sheetDate  = (date ?? DateTime.Today).Date;

        // The sheet is tracked and loaded with its rows, each row's outlet item, the item and the
        // brand. FirstOrDefault returns null when the day has no sheet yet.
        var sheet = await _db.DailySheets
            .Include(d => d.Rows)
            .ThenInclude(r => r.OutletItem)!.ThenInclude(oi => oi!.Item)!.ThenInclude(i => i!.Brand)
            .FirstOrDefaultAsync(d => d.OutletID == outletId && d.EntryDate == sheetDate);

        // With no sheet for the day this list is empty, so every row built below falls back to
        // master values or zero.
        var currentRows   = sheet?.Rows ?? [];
        // This picks the most recent sheet dated before this day, not only yesterday's, so stock
        // carries over gaps. For example, with sheets on the 1st and 3rd, viewing the 5th takes
        // opening stock from the 3rd. It is only read, so it is not tracked.
        var previousSheet  = await _db.DailySheets.AsNoTracking()
            .Include(d => d.Rows)
            .Where(d => d.OutletID == outletId && d.EntryDate < sheetDate)
            .OrderByDescending(d => d.EntryDate)
            .FirstOrDefaultAsync();
        // The map is keyed by item so each row's opening stock is a single lookup. With no earlier
        // sheet the map is empty.
        var previousClosingByItem = (previousSheet?.Rows ?? [])
            .ToDictionary(r => r.ItemID, r => r.CLSQty);

        // Team codes come from OutletRep
        var teamCodesByItem = await _db.OutletReps
            .Where(r => r.OutletID == outletId && r.IsActive)
            .ToDictionaryAsync(r => r.ItemID, r => r.TeamCode ?? string.Empty);

        // Bottles under 200 ml use the brand's per-peg rate as it stands. Larger bottles scale the
        // per-litre rate by bottle size: for a 750 ml bottle at 400 per litre, 1000/750 is 1.333…,
        // and 400 divided by that gives 300.
        decimal RetailRateFor(OutletItemMaster oi) =>
            oi.Item.BottleMl < 200
                ? oi.Item.Brand.RetailRatePerPeg
                : oi.Item.Brand.RetailRatePerLtr / (1000m / oi.Item.BottleMl);

        // Priority is 1 when no sheet exists. Otherwise it is 2 when any stored row's opening
        // stock differs from its closing quantity, and 1 when all of them match.
        var viewModel = new DailySheetViewModel
        {
            EntryDate = sheetDate,
            IsClosed  = sheet?.IsClosed ?? false,
            Priority  = sheet is null ? 1 : (currentRows.Any(r => r.OBStock != r.CLSQty) ? 2 : 1),
            // Only reps assigned to this outlet are relevant on a daily sheet
            Rows = (await _db.OutletItemMasters
                .Where(oi => oi.OutletID == outletId && oi.IsActive && oi.OutletReps.Any(r => r.OutletID == outletId && r.IsActive))
                .Include(oi => oi.Item).ThenInclude(i => i!.Brand)
                .OrderBy(oi => oi.Item.Brand.BrandName).ThenBy(oi => oi.Item.DisplayOrder).ThenBy(oi => oi.Item.ItemName)
                .ToListAsync()).Select(oi =>
            {
                // This finds the stored row for this item on today's sheet, or null when the item
                // has no row yet.
                var row = currentRows.FirstOrDefault(r => r.ItemID == oi.ItemID);
                // Opening stock prefers the earlier sheet's closing quantity over the stored
                // opening, so a later change to that closing shows here. Only when the earlier
                // sheet has no row for the item does it fall back to the stored opening, and then
                // to 0.
                var obStock = previousClosingByItem.TryGetValue(oi.ItemID, out var prev)
                    ? prev
                    : (row?.OBStock ?? 0);
                // Stored row values win where a row exists, and item master values or zero are
                // used otherwise. The retail rate also falls back to the computed rate when the
                // stored rate is zero or less.
                return new DailySheetRow
                {
                    OutletItemMasterID = oi.OutletItemMasterID,
                    ItemID       = oi.ItemID,
                    ItemName     = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
                    BottleMl     = oi.Item.BottleMl,
                    IsPurchased  = row?.IsPurchased ?? false,
                    OBStock      = obStock,
                    PurchaseQty  = row?.PurchaseQty ?? 0,
                    AddQty       = row?.AddQty ?? 0,
                    LessQty      = row?.LessQty ?? 0,
                    WholesaleQty = row?.WholesaleQty ?? 0,
                    WholesaleRate = row?.WholesaleRate ?? oi.Item.WholesaleRate,
                    RetailSaleQty = row?.RetailSaleQty ?? 0,
                    RetailRate   = row is null ? RetailRateFor(oi) : (row.RetailRate > 0 ? row.RetailRate : RetailRateFor(oi)),
                    PurchaseRate = row?.PurchaseRate ?? 0,
                    AROED        = row?.AROED ?? oi.Item.AROED,
                    TeamCode     = teamCodesByItem.TryGetValue(oi.ItemID, out var tc) ? tc : string.Empty,
                    InvoiceRate  = oi.Item.InvoiceRate
                };
            }).ToList()
        };
        // The list is empty when no active outlet item has an active rep for this outlet, because
        // the query above filters on both.
        if (viewModel.Rows.Count == 0)
            TempData["WarningMessage"] = "No items are mapped to this outlet yet. Set up rep–item mapping before the daily sheet.";

        return View(viewModel);
    }

    /// <summary>
    /// This action replaces every row of the day's sheet with the posted rows. It creates the sheet
    /// when absent, saves the remarks and flash count, and can close the sheet in the same save.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> DailySheet(DailySheetViewModel model)
    {
        var user = await _users.GetUserAsync(User);
        // Unlike the GET, a user without an outlet gets Forbid here rather than a redirect with a
        // message.
        if (user?.OutletID is null) return Forbid();

        var outletId = user.OutletID.Value;

        // Both flags come from raw form fields and are compared ignoring case, so "True" and
        // "true" both count. A missing field or any other value reads as false.
        var openFlash = string.Equals(Request.Form["OpenFlashChecklist"], "true", StringComparison.OrdinalIgnoreCase);
        var saveBeforeLeave = string.Equals(Request.Form["SaveBeforeLeave"], "true", StringComparison.OrdinalIgnoreCase);

        // The rows are loaded with the sheet so they can be queued for removal before the posted
        // rows are attached.
        var existing = await _db.DailySheets
            .Include(d => d.Rows)
            .FirstOrDefaultAsync(d => d.OutletID == outletId && d.EntryDate == model.EntryDate);

        // For a closed sheet nothing is saved. The two flags still travel in TempData so the page
        // after the redirect can act on them.
        if (existing?.IsClosed == true)
        {
            TempData["ErrorMessage"] = "This daily sheet is closed and cannot be edited.";
            TempData["OpenFlashChecklist"] = openFlash;
            TempData["SaveBeforeLeave"] = saveBeforeLeave;
            return RedirectToAction(nameof(DailySheet), new { date = model.EntryDate.ToString("yyyy-MM-dd") });
        }

        // Every stored row is deleted and replaced by the posted set, so an item left out of the
        // post loses its row for the day.
        if (existing is not null)
        {
            _db.DailySheetRows.RemoveRange(existing.Rows);
        }

        // A new sheet stores only the date part of the posted date.
        var sheet = existing ?? new DailySheet { OutletID = outletId, EntryDate = model.EntryDate.Date };
        sheet.Remarks = model.Remarks ?? string.Empty;
        // Negative counts are clamped, so a posted -2 is stored as 0.
        sheet.FlashReportCount = Math.Max(0, model.FlashReportCount);
        if (existing is null)
            _db.DailySheets.Add(sheet);

        // A null row list becomes empty. Rows with ItemID 0 or less are dropped before saving.
        var rows = (model.Rows ?? new List<DailySheetRow>())
            .Where(r => r.ItemID > 0)
            .ToList();
        // This is the outlet's catalog keyed by item, used to look up master rates for each posted
        // row.
        var catalog = await _db.OutletItemMasters
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item)
            .ToDictionaryAsync(oi => oi.ItemID);
        // Only rows whose item is in this outlet's catalog have their purchase rate and AROED
        // replaced. Other rows keep the values that were posted.
        foreach (var r in rows)
        {
            // Bill rate and AROED always come from the item master — never the form
            if (catalog.TryGetValue(r.ItemID, out var master))
            {
                r.PurchaseRate = master.Item.InvoiceRate;
                r.AROED = master.Item.AROED;
            }
        }
        // Assigning the list attaches the posted row objects to the sheet. Together with the
        // removal above, one save swaps the old rows for the new ones.
        sheet.Rows = rows;

        // This check can only set IsClosed. Since closed sheets were turned away above, the flag
        // is false when the code gets here.
        if (Request.Form["CloseSheet"] == "true")
        {
            sheet.IsClosed = true;
        }

        // One save commits the row removal, the new rows, the header fields and any new sheet
        // together.
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = sheet.IsClosed ? "Daily sheet closed." : "Daily sheet saved.";

        // Route values that are null are left out of the query string, so flash and
        // saveBeforeLeave appear only when they are true.
        return RedirectToAction(nameof(DailySheet), new
        {
            date = model.EntryDate.ToString("yyyy-MM-dd"),
            flash = openFlash ? (bool?)true : null,
            saveBeforeLeave = saveBeforeLeave ? (bool?)true : null
        });
    }

    // ── GET /Operations/Purchase ──────────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> Purchase()
    {
        ViewData["Title"]     = "Purchase Entry";
        ViewData["ActiveNav"] = "Purchase";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Purchase entry is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }
        var outletId = user.OutletID.Value;

        // The GET takes no date, so the form always opens on today's date.
        var today  = DateTime.Today;
        // Every item mapped to the outlet is listed, active or not, in ItemID order.
        var items  = await _db.OutletItemMasters
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item)!.ThenInclude(i => i!.Brand)
            .OrderBy(oi => oi.ItemID)
            .ToListAsync();

        // Each dropdown entry shows the brand and bottle size, and its value is the ItemID as a
        // string, which the POST binds back to ItemID.
        var viewModel = new PurchaseViewModel
        {
            EntryDate = today,
            AvailableItems = items.Select(oi => new SelectListItem(
                $"{oi.Item?.Brand?.BrandName} {oi.Item?.BottleMl}ml", oi.ItemID.ToString())).ToList()
        };
        return View(viewModel);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Purchase(PurchaseViewModel model)
    {
        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null) return Forbid();
        var outletId = user.OutletID.Value;

        // The purchase is stored with the posted fields as they are. Only the outlet is taken from
        // the account.
        _db.Purchases.Add(new Purchase { OutletID = outletId, ItemID = model.ItemID, BillNo = model.BillNo, BillDate = model.BillDate, Quantity = model.Quantity, PurchaseRate = model.PurchaseRate, DealerName = model.DealerName });
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Purchase saved.";
        return RedirectToAction(nameof(Purchase));
    }

    // ── GET /Operations/WholesaleEntry ────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> WholesaleEntry(DateTime? date)
    {
        ViewData["Title"] = "Wholesale Entry";
        ViewData["ActiveNav"] = "WholesaleEntry";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Wholesale entry is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var outletId = user.OutletID.Value;
        // The time of day is removed so the date equals stored SalesDate values.
        var entryDate = (date ?? DateTime.Today).Date;

        // The day's wholesale lines are read without tracking and projected straight into view
        // rows. Null bill numbers sort as empty strings, so those lines come first.
        var rows = await _db.WholesaleSalesEntries
            .AsNoTracking()
            .Where(w => w.OutletID == outletId && w.SalesDate == entryDate)
            .Include(w => w.ItemMaster)
                .ThenInclude(oi => oi!.Item)!.ThenInclude(i => i!.Brand)
            .OrderBy(w => w.SalesBillNo ?? string.Empty)
            .Select(w => new WholesaleSalesEntryRow
            {
                WholesaleSalesEntryID = w.WholesaleSalesEntryID,
                SalesBillNo = w.SalesBillNo,
                BrandName = w.ItemMaster.Item.Brand != null ? (w.ItemMaster.Item.Brand.BrandName ?? string.Empty) : string.Empty,
                BottleMl = w.ItemMaster.Item.BottleMl,
                TeamCode = w.ItemMaster.Item.TeamCode ?? string.Empty,
                Qty = w.Qty,
                WholesaleRate = w.WholesaleRate,
                InvoiceAmount = w.InvoiceAmount
            }).ToListAsync();

        var viewModel = new WholesaleEntryViewModel
        {
            EntryDate = entryDate,
            Rows = rows
        };

        // The item dropdown goes into ViewBag because the view model holds only saved lines, so it
        // is rebuilt on every GET.
        ViewBag.AvailableItems = await _db.OutletItemMasters
            .Where(oi => oi.OutletID == outletId)
            .OrderBy(oi => oi.ItemID)
            .Select(oi => new SelectListItem($"{oi.Item.Brand.BrandName} {oi.Item.BottleMl}ml", oi.ItemID.ToString()))
            .ToListAsync();

        return View(viewModel);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> WholesaleEntry(WholesaleEntryViewModel model)
    {
        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null) return Forbid();

        var outletId = user.OutletID.Value;
        // A null row list becomes empty. Only lines with a bill number and a quantity above zero
        // are kept, so a blank or zero-quantity line is dropped without a message.
        var rows = (model.Rows ?? new List<WholesaleSalesEntryRow>())
            .Where(r => !string.IsNullOrWhiteSpace(r.SalesBillNo) && r.Qty > 0)
            .ToList();

        // This counts the lines actually added, which the success message reports.
        var recorded = 0;
        foreach (var r in rows)
        {
            // The posted line carries no item id, so it is matched back to an outlet item by brand
            // name and bottle size, and the first match is used.
            var itemMaster = await _db.OutletItemMasters
                .Include(oi => oi.Item)
                .Where(oi => oi.OutletID == outletId && oi.Item.Brand.BrandName == r.BrandName && oi.Item.BottleMl == r.BottleMl)
                .FirstOrDefaultAsync();
            // A line that matches no outlet item is skipped and not counted.
            if (itemMaster is null) continue;

            _db.WholesaleSalesEntries.Add(new WholesaleSalesEntry
            {
                OutletID = outletId,
                ItemID = itemMaster.ItemID,
                OutletItemMasterID = itemMaster.OutletItemMasterID,
                SalesDate = r.SalesBillNo is not null ? model.EntryDate.Date : model.EntryDate.Date,
                SalesBillNo = r.SalesBillNo,
                Qty = r.Qty,
                WholesaleRate = r.WholesaleRate,
                InvoiceAmount = r.InvoiceAmount
            });
            recorded++;

            // Decrement on-demand stock
            var od = await _db.OnDemandStocks.FirstOrDefaultAsync(o => o.OutletItemMasterID == itemMaster.OutletItemMasterID);
            // The item's on-demand stock has its TransferQty lowered by the sold quantity, for
            // example 20 becomes 15 after 5 are sold. When no such record exists, nothing changes.
            if (od is not null) od.TransferQty -= r.Qty;
        }

        // One save commits all new lines and the stock changes together.
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = $"Wholesale entry saved. {recorded} line(s) recorded.";
        // No date is passed, so the GET opens on today whatever date the lines were entered for.
        return RedirectToAction(nameof(WholesaleEntry));
    }

    // ── GET /Operations/ClosingEntry ──────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> ClosingEntry(DateTime? date)
    {
        ViewData["Title"] = "Closing Entry";
        ViewData["ActiveNav"] = "ClosingEntry";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Closing entry is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var outletId = user.OutletID.Value;
        var entryDate = (date ?? DateTime.Today).Date;

        // Only the sheet header is loaded here; its rows are fetched separately and only for a
        // closed day.
        var clos = await _db.DailySheets
            .FirstOrDefaultAsync(d => d.OutletID == outletId && d.EntryDate == entryDate);
        // A day with no sheet counts as open.
        var isClosed = clos?.IsClosed ?? false;

        // The outlet id goes to the view so the close form can post it back. The POST then
        // requires it to equal the account's outlet.
        ViewBag.OutletId = outletId;
        ViewBag.EntryDate = entryDate;
        ViewBag.IsClosed = isClosed;
        ViewBag.FlashReportCount = clos?.FlashReportCount ?? 0;
        // 0 stands for no sheet on this date.
        ViewBag.DailySheetId = clos?.DailySheetID ?? 0;

        // The summary is built only for closed days, so open days have no ClosingSummary in
        // ViewBag.
        if (isClosed)
        {
            // CloseSaleAmount is the retail quantity times the retail rate, so 6 bottles at 300
            // give 1800.
            ViewBag.ClosingSummary = await _db.DailySheetRows
                .AsNoTracking()
                .Where(r => r.DailySheetID == clos!.DailySheetID)
                .Include(r => r.OutletItem)!.ThenInclude(oi => oi!.Item)!.ThenInclude(i => i!.Brand)
                .OrderBy(r => r.OutletItem!.Item!.Brand!.BrandName).ThenBy(r => r.OutletItem!.Item!.BottleMl)
                .Select(r => new ClosingSummaryRow
                {
                    BrandName = r.OutletItem!.Item!.Brand!.BrandName ?? string.Empty,
                    BottleMl = r.OutletItem!.Item!.BottleMl,
                    TeamCode = r.TeamCode ?? string.Empty,
                    OBStock = r.OBStock,
                    PurchaseQty = r.PurchaseQty,
                    AddQty = r.AddQty,
                    LessQty = r.LessQty,
                    WholesaleQty = r.WholesaleQty,
                    RetailSaleQty = r.RetailSaleQty,
                    ClosingQty = r.CLSQty,
                    CloseSaleAmount = r.RetailSaleQty * r.RetailRate
                }).ToListAsync();
        }

        // Only active outlet items are offered, ordered by brand and then bottle size.
        ViewBag.AvailableItems = await _db.OutletItemMasters
            .Where(oi => oi.OutletID == outletId && oi.IsActive)
            .Include(oi => oi.Item)!.ThenInclude(i => i!.Brand)
            .OrderBy(oi => oi.Item.Brand.BrandName).ThenBy(oi => oi.Item.BottleMl)
            .Select(oi => new SelectListItem(oi.Item.Brand.BrandName + " " + oi.Item.BottleMl + "ml", oi.ItemID.ToString()))
            .ToListAsync();

        // No model is passed; the view gets everything through ViewBag.
        return View();
    }

    // ── POST /Operations/ClosingEntry ─────────────────────────────────────
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ClosingEntry(int outletId, DateTime entryDate)
    {
        var user = await _users.GetUserAsync(User);
        // The posted outlet id must equal the account's outlet. Otherwise Forbid is returned, so a
        // changed form value cannot close another outlet's day.
        if (user?.OutletID is null || user.OutletID.Value != outletId) return Forbid();

        var sheet = await _db.DailySheets
            .Include(d => d.Rows)
            .FirstOrDefaultAsync(d => d.OutletID == outletId && d.EntryDate == entryDate.Date);

        // Closing needs an existing sheet, and this action does not create one.
        if (sheet is null)
        {
            TempData["ErrorMessage"] = "No Daily Sheet exists for this date — start a new day first.";
            return RedirectToAction(nameof(ClosingEntry), new { date = entryDate.ToString("yyyy-MM-dd") });
        }

        if (sheet.IsClosed)
        {
            TempData["ErrorMessage"] = "Daily Sheet is already closed.";
            return RedirectToAction(nameof(ClosingEntry), new { date = entryDate.ToString("yyyy-MM-dd") });
        }

        // Only the header flag changes here; the sheet's rows stay as they are.
        sheet.IsClosed = true;
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Daily Sheet closed.";
        return RedirectToAction(nameof(ClosingEntry), new { date = entryDate.ToString("yyyy-MM-dd") });
    }

    /// <summary>
    /// This keeps one cash entry per outlet and date: an existing entry is overwritten, or else a
    /// new one is created.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> CashEntry(CashEntryViewModel model)
    {
        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null) return Forbid();
        var outletId = user.OutletID.Value;

        // The posted date is matched exactly as posted, with no trimming of the time part.
        var entry = await _db.CashEntries
            .FirstOrDefaultAsync(c => c.OutletID == outletId && c.EntryDate == model.EntryDate);
        if (entry is null)
        {
            entry = new CashEntry { OutletID = outletId, EntryDate = model.EntryDate };
            _db.CashEntries.Add(entry);
        }
        // All four amounts are replaced by the posted values, and none of them is computed from
        // the others here.
        entry.OpeningCash = model.OpeningCash;
        entry.CashDeposited = model.CashDeposited;
        entry.Expenses = model.Expenses;
        entry.ClosingCash = model.ClosingCash;
        entry.Remarks = model.Remarks ?? string.Empty;

        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Cash entry saved.";
        return RedirectToAction(nameof(CashEntry));
    }

    // ── GET /Operations/StockTransfer ─────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> StockTransfer()
    {
        ViewData["Title"] = "Stock Transfer";
        ViewData["ActiveNav"] = "StockTransfer";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Stock Transfer is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        // The form opens with today's date as the transfer date.
        var viewModel = new StockTransferViewModel { TransferDate = DateTime.Today };
        await LoadStockTransferLookups(user.OutletID.Value, user.GroupID);
        return View(viewModel);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> StockTransfer(StockTransferViewModel model)
    {
        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null) return Forbid();
        var outletId = user.OutletID.Value;
        // The item must be mapped to this outlet, and the target must be a different active outlet
        // in the same group. Failing either check returns Forbid rather than form errors.
        if (!await _db.OutletItemMasters.AnyAsync(oi => oi.OutletID == outletId && oi.ItemID == model.ItemID)
            || !await _db.Outlets.AnyAsync(o => o.OutletID == model.ToOutletID && o.GroupID == user.GroupID && o.IsActive && o.OutletID != outletId)) return Forbid();

        // The posted numeric TransferType is cast straight to the enum, and the target outlet
        // comes from ToOutletID.
        await _db.StockTransfers.AddAsync(new StockTransfer { OutletID = outletId, ItemID = model.ItemID, TransferDate = model.TransferDate, Quantity = model.Quantity, TransferToOutletID = model.ToOutletID, TransferType = (StockTransferType)model.TransferType });
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Stock transfer saved.";
        return RedirectToAction(nameof(StockTransfer));
    }

    // ── GET /Operations/ImportPurchase ────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> ImportPurchase(DateTime? date)
    {
        ViewData["Title"] = "Import Purchase History";
        ViewData["ActiveNav"] = "ImportPurchase";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Import Purchase History is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }
        var outletId = user.OutletID.Value;
        // The time part is dropped so the date equals stored EntryDate values.
        var targetDate = (date ?? DateTime.Today).Date;

        // Load outlet items from master
        var items = (await _db.OutletItemMasters
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item)!.ThenInclude(i => i!.Brand)
            .OrderBy(oi => oi.ItemID)
            .ToListAsync())
            .Select(oi => new ImportPurchaseRow
            {
                ItemID = oi.ItemID,
                ItemName = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
                InvoiceRate = oi.Item.InvoiceRate,
                AROED = oi.Item.AROED
            })
            .ToList();

        // Check existing records for prior day
        var existing = await _db.ImportedPurchaseHistories
            .Where(p => p.OutletID == outletId && p.EntryDate == targetDate)
            .ToListAsync();

        // Stored rows are split by their foreign-liquor flag. Non-flagged rows fill quantities on
        // the master item list, and flagged rows are shown as a separate list.
        var repRows = existing.Where(p => !p.IsForeignLiquor).ToList();
        var flRows = existing.Where(p => p.IsForeignLiquor).ToList();

        // Map previous quantities
        foreach (var item in items)
        {
            // The first stored row for each item supplies its previous quantity. Items without a
            // stored row keep the default value.
            var prev = repRows.FirstOrDefault(p => p.ItemID == item.ItemID);
            if (prev is not null) item.PreviousQty = prev.PriorDayPurchaseQty;
        }

        // For foreign liquor rows, the invoice rate and AROED fall back to 0 when the item
        // navigation along the path is null.
        return View(new ImportPurchaseViewModel
        {
            EntryDate = targetDate,
            ImportedData = items,
            FLReports = flRows.Select(r => new ImportPurchaseRow
            {
                ItemID = r.ItemID,
                ItemName = r.OutletItemMaster?.Item?.Brand?.BrandName + " " + r.OutletItemMaster?.Item?.BottleMl + "ml",
                InvoiceRate = r.OutletItemMaster?.Item?.InvoiceRate ?? 0,
                AROED = r.OutletItemMaster?.Item?.AROED ?? 0,
                PreviousQty = r.PriorDayPurchaseQty
            }).ToList()
        });
    }

    /// <summary>
    /// This action replaces all imported history for the outlet and posted date with the two posted
    /// sets, regular rows and foreign liquor rows.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ImportPurchase(ImportPurchaseViewModel model)
    {
        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null) return Forbid();
        var outletId = user.OutletID.Value;

        // Deserialize rows (JSON stored in form fields)
        var serializedRows = Request.Form["ImportedDataSerialized"].FirstOrDefault();
        // When the serialized field has content, it is URL-decoded and parsed as JSON and the
        // bound list is ignored. Otherwise the bound ImportedData is used. JSON that parses to
        // null gives an empty list, and malformed JSON throws before anything is saved.
        var imported = string.IsNullOrWhiteSpace(serializedRows)
            ? model.ImportedData?.ToList() ?? new List<ImportPurchaseRow>()
            : System.Text.Json.JsonSerializer.Deserialize<List<ImportPurchaseRow>>(System.Net.WebUtility.UrlDecode(serializedRows)) ?? new List<ImportPurchaseRow>();

        var flReports = Request.Form["FLReportsSerialized"].FirstOrDefault();
        // Foreign liquor rows come only from the serialized field. When it is blank the list is
        // empty, with no fallback to a bound list.
        var foreignLiquor = string.IsNullOrWhiteSpace(flReports)
            ? new List<ImportPurchaseRow>()
            : System.Text.Json.JsonSerializer.Deserialize<List<ImportPurchaseRow>>(System.Net.WebUtility.UrlDecode(flReports)) ?? new List<ImportPurchaseRow>();

        // Remove existing records for this date
        var existing = await _db.ImportedPurchaseHistories
            .Where(p => p.OutletID == outletId && p.EntryDate == model.EntryDate)
            .ToListAsync();
        // The removal is only queued; nothing is deleted until the single save below.
        _db.ImportedPurchaseHistories.RemoveRange(existing);

        // This is the outlet catalog keyed by item, used both to drop foreign items and to supply
        // the outlet item id.
        var catalog = await _db.OutletItemMasters
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item)
            .ToDictionaryAsync(oi => oi.ItemID);

        // Add rep rows
        foreach (var row in imported)
        {
            // Rows for items not mapped to this outlet are skipped.
            if (!catalog.TryGetValue(row.ItemID, out var master)) continue;
            _db.ImportedPurchaseHistories.Add(new ImportedPurchaseHistory
            {
                OutletID = outletId,
                OutletItemMasterID = master.OutletItemMasterID,
                ItemID = row.ItemID,
                EntryDate = model.EntryDate,
                IsForeignLiquor = false,
                PriorDayPurchaseQty = row.PreviousQty,
                InvoiceRate = row.InvoiceRate,
                AROED = row.AROED
            });
        }

        // Add FL rows
        foreach (var row in foreignLiquor)
        {
            // Foreign liquor rows are filtered against the same catalog as the regular rows.
            if (!catalog.TryGetValue(row.ItemID, out var master)) continue;
            _db.ImportedPurchaseHistories.Add(new ImportedPurchaseHistory
            {
                OutletID = outletId,
                OutletItemMasterID = master.OutletItemMasterID,
                ItemID = row.ItemID,
                EntryDate = model.EntryDate,
                IsForeignLiquor = true,
                PriorDayPurchaseQty = row.PreviousQty,
                InvoiceRate = row.InvoiceRate,
                AROED = row.AROED
            });
        }

        // One save deletes the old rows and inserts the new ones together.
        await _db.SaveChangesAsync();
        // Only lines with PreviousQty above zero are counted. Zero-quantity lines are still stored
        // but are left out of the count.
        TempData["SuccessMessage"] = $"Imported {imported.Count(r => r.PreviousQty > 0)} purchase line(s) and {foreignLiquor.Count(f => f.PreviousQty > 0)} foreign liquor line(s).";
        return RedirectToAction(nameof(ImportPurchase), new { date = model.EntryDate.ToString("yyyy-MM-dd") });
    }

    // ── Helpers ───────────────────────────────────────────────────────────
    private async Task<DailySheetDefaults> GetOrBuildDailySheetDefaultsAsync(
        int outletId, int itemId, DateTime date)
    {
        // This first looks for this item's row on this outlet's sheet for the date, and the
        // highest DailySheetID wins if several match. The date is compared exactly, so callers
        // pass it without a time part.
        var existingTodayClosing = await _db.DailySheetRows
            .Include(r => r.DailySheet)
            .Where(r => r.ItemID == itemId && r.DailySheet!.OutletID == outletId && r.DailySheet.EntryDate == date)
            .OrderByDescending(r => r.DailySheet!.DailySheetID)
            .FirstOrDefaultAsync();

        // When a row exists, the defaults mirror it and ID holds the row's id. PurchaseQty and
        // AddQty are not set in this branch.
        if (existingTodayClosing is not null)
        {
            return new DailySheetDefaults
            {
                ID = existingTodayClosing.DailySheetRowID,
                IsClosed = existingTodayClosing.DailySheet!.IsClosed,
                OBStock = existingTodayClosing.OBStock,
                WholesaleQty = existingTodayClosing.WholesaleQty,
                WholesaleRate = existingTodayClosing.WholesaleRate,
                RetailSaleQty = existingTodayClosing.RetailSaleQty,
                RetailRate = existingTodayClosing.RetailRate,
                PurchaseRate = existingTodayClosing.PurchaseRate,
                AROED = existingTodayClosing.AROED,
                LessQty = existingTodayClosing.LessQty
            };
        }

        var previousDay = await _db.DailySheets
            .Include(ds => ds.Rows)
            .Where(ds => ds.OutletID == outletId && ds.EntryDate < date)
            .OrderByDescending(ds => ds.EntryDate)
            .FirstOrDefaultAsync();

        // Opening stock is the latest earlier sheet's closing quantity for the item, or 0.
        // Wholesale quantity sums the day's lines, and the nullable cast makes an empty set give
        // 0. Wholesale rate is the first line's rate. Retail rate uses the same peg or per-litre
        // rule as the daily sheet, and purchase rate and AROED come from the item.
        var defaults = new DailySheetDefaults
        {
            OBStock = previousDay?.Rows.FirstOrDefault(r => r.ItemID == itemId)?.CLSQty ?? 0,
            WholesaleQty = await _db.WholesaleSalesEntries
                .Where(w => w.OutletID == outletId && w.ItemID == itemId && w.SalesDate == date)
                .SumAsync(w => (decimal?)w.Qty) ?? 0,
            WholesaleRate = await _db.WholesaleSalesEntries
                .Where(w => w.OutletID == outletId && w.ItemID == itemId && w.SalesDate == date)
                .Select(w => w.WholesaleRate)
                .FirstOrDefaultAsync(),
            RetailSaleQty = (await _db.OnDemandStocks
                .Where(o => o.OutletID == outletId && o.ItemID == itemId)
                .Select(o => o.LessQty)
                .FirstOrDefaultAsync()),
            RetailRate = await _db.OutletItemMasters
                .Where(oi => oi.OutletID == outletId && oi.ItemID == itemId)
                .Include(oi => oi.Item).ThenInclude(i => i!.Brand)
                .Select(oi => new
                {
                    oi.Item.BottleMl,
                    oi.Item.Brand.RetailRatePerPeg,
                    oi.Item.Brand.RetailRatePerLtr
                })
                .Select(v => v.BottleMl < 200 ? v.RetailRatePerPeg : v.RetailRatePerLtr / (1000m / v.BottleMl))
                .FirstOrDefaultAsync(),
            PurchaseRate = await _db.Items.Where(i => i.ItemID == itemId).Select(i => i.InvoiceRate).FirstOrDefaultAsync(),
            AROED        = await _db.Items.Where(i => i.ItemID == itemId).Select(i => i.AROED).FirstOrDefaultAsync()
        };

        // Only this branch stores the defaults in ViewBag; the branch that finds an existing row
        // returns without setting it.
        ViewBag.DailySheetDefaults = defaults;
        return defaults;
    }


    /// <summary>
    /// This action validates against the backdate lock and against duplicate bill numbers, then
    /// passes the model to the purchase service.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Purchase(PurchaseViewModel model)
    {
        ViewData["Title"] = "Purchase Entry";
        ViewData["ActiveNav"] = "Purchase";

        var currentUser = await _users.GetUserAsync(User);
        // A missing user and a user without an outlet are redirected the same way.
        if (currentUser is null || currentUser.OutletID is null)
        {
            TempData["ErrorMessage"] = "Purchase Entry is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction(nameof(HomeController.Index), "Home");
        }

        // The posted OutletID and GroupID are overwritten from the signed-in account, so a
        // user can only ever record against their own outlet whatever the form submits.
        model.OutletID = currentUser.OutletID.Value;
        model.GroupID = currentUser.GroupID;

        // Both checks run before the ModelState test so every error shows together; a locked
        // date and a duplicate bill can be reported at once.
        if (!await _validator.CanBackdateAsync(model.OutletID, model.PurchaseDate))
        {
            ModelState.AddModelError(nameof(model.PurchaseDate), "Backdate editing is locked for this purchase date.");
        }

        // A null bill number skips the duplicate check, so several bills without a number may
        // share a date; the check is per outlet and per date only.
        if (model.BillNumber is not null &&
            await _validator.IsDuplicateBillNoAsync(model.OutletID, model.BillNumber, model.PurchaseDate))
        {
            ModelState.AddModelError(nameof(model.BillNumber), "This bill number already exists for the selected date.");
        }

        // On failure the item list is reloaded because ViewBag does not survive the post; the
        // view needs the same outlet items in ItemPosition order as the GET.
        if (!ModelState.IsValid)
        {
            // Validation failed — refresh items so the form can be re-rendered.
            var outletItems = await _db.OutletItems
                .Include(oi => oi.Item).ThenInclude(i => i.Brand)
                .Where(oi => oi.OutletID == model.OutletID)
                .OrderBy(oi => oi.ItemPosition)
                .Select(oi => new { ItemID = oi.ItemID, Name = oi.Item.Brand.BrandName + " " + oi.Item.BottleMl + "ml" })
                .ToListAsync();
            // The list holds anonymous objects with ItemID and Name for the view's item dropdown.
            ViewBag.Items = outletItems;
            return View(model);
        }

        // The purchase service records the model and returns an id, which appears in the success
        // message.
        var resultId = await _purchase.RecordPurchaseAsync(model);
        TempData["SuccessMessage"] = $"Purchase #{resultId} recorded and posted to inventory.";
        // Redirecting after a successful save sends the browser a GET, so refreshing the page
        // does not post the same purchase a second time.
        return RedirectToAction(nameof(Purchase));
    }
}
