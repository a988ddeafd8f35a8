using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers;

[Authorize(Roles = "OutletUser")]
public partial class OperationsController : Controller
{
    // POST /Operations/DailySheet
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DailySheet(DailySheetViewModel model)
    {
        ViewData["Title"]     = "Daily Sheet";
        ViewData["ActiveNav"] = "DailySheet";

        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is null) return RedirectToAction("Index", "Home");
        int outletId = user.OutletID.Value;
        int groupId  = user.GroupID;

        // Only save rows where item is in OutletItemMaster
        var validItemIds = await _db.OutletItems.Where(oi => oi.OutletID == outletId)
            .Select(oi => oi.ItemID).ToListAsync();
        var validSet = validItemIds.ToHashSet();

        foreach (var row in model.Rows)
        {
            // Items not assigned to this outlet are skipped silently, with no error shown to the
            // user.
            if (!validSet.Contains(row.ItemID)) continue;

            // Rows with ID 0 or less, or whose ID is not found, update the outlet's saved sheet for
            // the item and day if there is one, else fall through to the insert branch as new rows;
            // this is also how a blank sheet is first saved.
            var existing = row.ID > 0
                ? await _db.DailySheets.FindAsync(row.ID)
                : null;

            // Verify ownership
            if (existing is not null && existing.OutletID != outletId) existing = null;
            existing ??= await _db.DailySheets.FirstOrDefaultAsync(ds => ds.OutletID == outletId && ds.ItemID == row.ItemID && ds.EntryDate == model.EntryDate);

            // Never modify a closed row
            if (existing?.IsClosed == true) continue;

            // Net stock is opening plus purchases plus additions minus deductions, e.g. 10 + 5 + 2
            // - 1 = 16; closing then subtracts both sale types, e.g. 16 - 4 - 3 = 9.
            var total = row.OBStock + row.PurchaseQty + row.AddQty - row.LessQty;
            var closing = total - row.WholesaleQty - row.RetailSaleQty;

            // Look up wholesale rate
            var wholesaleRate = await _db.WholesaleRates
                .Where(w => w.OutletID == outletId && w.ItemID == row.ItemID)
                .Select(w => w.WholesaleRate)
                .FirstOrDefaultAsync();

            // A row owned by another outlet was reset to null above, so its posted values go to
            // this outlet's own row for the item and day, or a new one, rather than the other's.
            if (existing is null)
            {
                _db.DailySheets.Add(new DailySheet
                {
                    GroupID       = groupId,
                    OutletID      = outletId,
                    ItemID        = row.ItemID,
                    EntryDate     = model.EntryDate,
                    OBStock       = row.OBStock,
                    PurchaseQty   = row.PurchaseQty,
                    AddQty        = row.AddQty,
                    LessQty       = row.LessQty,
                    Total         = total,
                    WholesaleQty  = row.WholesaleQty,
                    WholeSaleAmount = row.WholesaleQty * wholesaleRate,
                    RetailSaleQty = row.RetailSaleQty,
                    RetailSaleAmount = row.RetailSaleQty * row.RetailRate,
                    RetailRate    = row.RetailRate,
                    PurchaseRate  = row.PurchaseRate,
                    AROED         = row.AROED,
                    ClosingStock  = closing,
                });
            }
            else
            {
                existing.OBStock        = row.OBStock;
                existing.PurchaseQty    = row.PurchaseQty;
                existing.AddQty         = row.AddQty;
                existing.LessQty        = row.LessQty;
                existing.Total          = total;
                existing.WholesaleQty   = row.WholesaleQty;
                existing.WholeSaleAmount= row.WholesaleQty * wholesaleRate;
                existing.RetailSaleQty  = row.RetailSaleQty;
                existing.RetailSaleAmount = row.RetailSaleQty * row.RetailRate;
                existing.RetailRate     = row.RetailRate;
                existing.PurchaseRate   = row.PurchaseRate;
                existing.AROED          = row.AROED;
                existing.ClosingStock   = closing;
                // Clearing the synced flag marks the edited row so it is picked up again by
                // whatever reads IsSynced.
                existing.IsSynced       = false;
                existing.UpdatedAtUtc   = DateTime.UtcNow;
            }
        }

        // All inserts and updates are saved in one call, so the whole sheet is written together or
        // not at all.
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Daily sheet saved successfully.";
        // The redirect carries the date as yyyy-MM-dd so the sheet reloads for the same day.
        return RedirectToAction("DailySheet", new { date = model.EntryDate.ToString("yyyy-MM-dd") });
    }
}
