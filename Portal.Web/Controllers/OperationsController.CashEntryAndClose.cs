/*
 * Records an outlet user's daily cash figures and closes a trading day for that user's outlet. The
 * GET action totals the day's retail sale amounts from daily sheets and pre-fills the form from
 * any stored cash entry, showing zeros when none is found. The POST action updates the cash entry
 * found for that outlet and day, or adds one. Close goes through each item linked to the outlet,
 * adds a daily sheet from defaults where none exists and marks every sheet closed. All actions
 * take the outlet from the signed-in user, and Close stops unless the posted outletId matches it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers;

public partial class OperationsController : Controller
{
    private readonly AppDbContext _db;
    private readonly UserManager<AppUser> _users;

    public OperationsController(AppDbContext db, UserManager<AppUser> users)
    {
        _db = db;
        _users = users;
    }

    // ── GET /Operations/CashEntry ─────────────────────────────────────────
    [HttpGet]
    public async Task<IActionResult> CashEntry(DateTime? date)
    {
        ViewData["Title"] = "Cash Entry";
        ViewData["ActiveNav"] = "CashEntry";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] = "Cash Entry is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var outletId = user.OutletID.Value;
        // Dropping the time part lets the equality checks match stored whole-day dates; with no
        // date given, a visit at 14:30 loads today at midnight.
        var entryDate = (date ?? DateTime.Today).Date;

        // The amounts are read into memory and summed there, so a day with no sheets gives a total
        // of 0.
        var salesToday = (await _db.DailySheets
            .Where(ds => ds.OutletID == outletId && ds.EntryDate == entryDate)
            .Select(ds => ds.RetailSaleAmount)
            .ToListAsync()).Sum();

        var existing = await _db.CashEntries
            .FirstOrDefaultAsync(c => c.OutletID == outletId && c.EntryDate == entryDate);

        var viewModel = new CashEntryViewModel
        {
            OutletID = outletId,
            GroupID = user.GroupID,
            EntryDate = entryDate,
            RetailSalesToday = salesToday,
            OpeningCash = existing?.OpeningCash ?? 0,
            CashDeposited = existing?.CashDeposited ?? 0,
            Expenses = existing?.Expenses ?? 0,
            ClosingCash = existing?.ClosingCash ?? 0,
            Remarks = existing?.Remarks ?? string.Empty
        };

        return View(viewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CashEntry(CashEntryViewModel model)
    {
        ViewData["Title"]     = "Cash Entry";
        ViewData["ActiveNav"] = "CashEntry";

        // The block limits the user variable to this lookup; the OutletID and GroupID posted in
        // the model are ignored in favour of the user's own.
        int outletId, groupId;
        {
            var user = await _users.GetUserAsync(User);
            if (user?.OutletID is null) return RedirectToAction("Index", "Home");
            outletId = user.OutletID.Value;
            groupId  = user.GroupID;
        }

        // Matching on outlet and the date part means saving the same day again edits the row found
        // rather than adding another.
        var entry = await _db.CashEntries.FirstOrDefaultAsync(
            c => c.OutletID == outletId && c.EntryDate == model.EntryDate.Date);

        if (entry is null)
        {
            _db.CashEntries.Add(new CashEntry
            {
                GroupID       = groupId,
                OutletID      = outletId,
                EntryDate     = model.EntryDate.Date,
                OpeningCash   = model.OpeningCash,
                CashDeposited = model.CashDeposited,
                Expenses      = model.Expenses,
                ClosingCash   = model.ClosingCash,
                Remarks       = model.Remarks ?? string.Empty
            });
        }
        else
        {
            // The insert branch leaves IsSynced and UpdatedAtUtc unset, so only edits set them
            // here.
            entry.OpeningCash   = model.OpeningCash;
            entry.CashDeposited = model.CashDeposited;
            entry.Expenses      = model.Expenses;
            entry.ClosingCash   = model.ClosingCash;
            entry.Remarks       = model.Remarks ?? string.Empty;
            entry.IsSynced       = false;   // mark for re-sync
            entry.UpdatedAtUtc   = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Cash entry saved.";
        // The yyyy-MM-dd date brings the GET back to the saved day instead of today.
        return RedirectToAction(nameof(CashEntry), new { date = model.EntryDate.ToString("yyyy-MM-dd") });
    }


    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Close(int outletId, DateTime entryDate)
    {
        var user = await _users.GetUserAsync(User);
        // A user without an outlet, or posting another outlet's ID, is sent home and nothing is
        // changed.
        if (user?.OutletID is null || user.OutletID.Value != outletId)
            return RedirectToAction("Index", "Home");

        var groupId = user.GroupID;

        // Get all outlet items
        var outletItems = await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .ToListAsync();

        // Process each item — create if not exists, always set IsClosed = true
        foreach (var oi in outletItems)
        {
            // One query per item; an item with no sheet that day gets one built from defaults.
            var ds = await _db.DailySheets.FirstOrDefaultAsync(
                d => d.OutletID == outletId && d.ItemID == oi.ItemID && d.EntryDate == entryDate.Date);

            if (ds is null)
            {
                var defaults = await GetDailySheetDefaults(outletId, oi.ItemID, entryDate.Date);
                _db.DailySheets.Add(new DailySheet
                {
                    GroupID         = groupId,
                    OutletID        = outletId,
                    ItemID          = oi.ItemID,
                    EntryDate       = entryDate.Date,
                    OBStock         = defaults.OBStock,
                    PurchaseQty     = defaults.PurchaseQty,
                    AddQty          = defaults.AddQty,
                    LessQty         = defaults.LessQty,
                    Total           = defaults.OBStock + defaults.PurchaseQty + defaults.AddQty - defaults.LessQty,
                    WholesaleQty    = defaults.WholesaleQty,
                    WholeSaleAmount = defaults.WholesaleQty * defaults.WholesaleRate,
                    RetailSaleQty   = defaults.RetailSaleQty,
                    RetailSaleAmount= defaults.RetailSaleQty * defaults.RetailRate,
                    RetailRate      = defaults.RetailRate,
                    PurchaseRate    = defaults.PurchaseRate,
                    AROED        = defaults.AROED,
                    ClosingStock    = defaults.OBStock + defaults.PurchaseQty + defaults.AddQty - defaults.LessQty - defaults.WholesaleQty - defaults.RetailSaleQty,
                    IsClosed        = true
                });
            }
            else
            {
                // Existing sheets keep their figures; only the flags and timestamp change, so
                // closing a day twice marks the sheets again.
                ds.IsClosed = true;
                ds.IsSynced     = false;
                ds.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        // One save writes all the new and flagged sheets together.
        await _db.SaveChangesAsync();

        TempData["SuccessMessage"] = $"Day closed for {entryDate:dd MMM yyyy}.";
        return RedirectToAction(nameof(ClosingEntry), new { date = entryDate.ToString("yyyy-MM-dd") });
    }
}
