/*
 * Saves a posted wholesale entry grid for the signed-in user's outlet and date, then redirects
 * back to the entry page for that date. Rows for items not linked to the outlet are skipped. Each
 * remaining row is matched to an existing daily sheet, first by ID and then by outlet, item and
 * date, and closed sheets are left alone. New sheets take every posted figure, while existing
 * sheets take only the wholesale quantity and amount, with totals recomputed from stored values.
 * All changes are written in one SaveChangesAsync call after the loop.
 */
using Portal.Application.Interfaces;
using Portal.Application.Models;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Operations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Portal.Web.Controllers;

public partial class OperationsController : Controller
{
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> WholesaleEntry(WholesaleEntryViewModel model)
    {
        ViewData["Title"] = "Wholesale Entry";
        ViewData["ActiveNav"] = "WholesaleEntry";

        var user = await _users.GetUserAsync(User);
        // A user with no outlet cannot own sheets, so they are sent home before anything is read
        // or written.
        if (user == null || !user.OutletID.HasValue)
        {
            return RedirectToAction("Index", "Home");
        }

        var outletId = user.OutletID.Value;
        var groupId = user.GroupID;

        // The hash set gives a constant-time membership test per row; if the outlet has no items,
        // every row is skipped and nothing is saved.
        var allowedItemIds = (await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Select(oi => oi.ItemID)
            .ToListAsync())
            .ToHashSet();

        foreach (var row in model.Rows)
        {
            if (!allowedItemIds.Contains(row.ItemID))
            {
                continue;
            }

            // An ID of zero or less skips the key lookup and falls through to the outlet, item and
            // date search below.
            var sheet = row.ID > 0 ? await _db.DailySheets.FindAsync(row.ID) : null;
            // A sheet ID that belongs to another outlet is treated as absent, so this outlet's own
            // sheet for the item and day is edited, or else a new record is added, instead of
            // editing the other outlet's sheet.
            if (sheet != null && sheet.OutletID != outletId)
            {
                sheet = null;
            }
            sheet ??= await _db.DailySheets.FirstOrDefaultAsync(ds => ds.OutletID == outletId && ds.ItemID == row.ItemID && ds.EntryDate == model.EntryDate);

            // A closed sheet is never changed: the row is dropped with no message, and the success
            // message below is still shown.
            if (sheet?.IsClosed == true)
            {
                continue;
            }

            // Example: opening 10, purchase 5, add 2 and less 1 give a total of 16; wholesale 4
            // and retail 3 then leave a closing stock of 9.
            var total = row.OBStock + row.PurchaseQty + row.AddQty - row.LessQty;
            var closingStock = total - row.WholesaleQty - row.RetailSaleQty;

            if (sheet == null)
            {
                _db.DailySheets.Add(new DailySheet
                {
                    GroupID = groupId,
                    OutletID = outletId,
                    ItemID = row.ItemID,
                    EntryDate = model.EntryDate,
                    OBStock = row.OBStock,
                    PurchaseQty = row.PurchaseQty,
                    AddQty = row.AddQty,
                    LessQty = row.LessQty,
                    Total = total,
                    WholesaleQty = row.WholesaleQty,
                    WholeSaleAmount = row.WholesaleQty * row.WholesaleRate,
                    RetailSaleQty = row.RetailSaleQty,
                    RetailSaleAmount = row.RetailSaleQty * row.RetailRate,
                    RetailRate = row.RetailRate,
                    PurchaseRate = row.PurchaseRate,
                    AROED = row.AROED,
                    ClosingStock = closingStock
                });
            }
            else
            {
                // Only the wholesale figures and the derived totals are overwritten; the stored
                // opening, purchase, add, less and retail values stay as they were, and Total and
                // ClosingStock are worked out from them.
                sheet.WholesaleQty = row.WholesaleQty;
                sheet.WholeSaleAmount = row.WholesaleQty * row.WholesaleRate;
                sheet.Total = sheet.OBStock + sheet.PurchaseQty + sheet.AddQty - sheet.LessQty;
                sheet.ClosingStock = sheet.Total - sheet.WholesaleQty - sheet.RetailSaleQty;
                sheet.IsSynced = false;
                sheet.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        await _db.SaveChangesAsync();

        TempData["SuccessMessage"] = "Wholesale entry saved.";
        return RedirectToAction("WholesaleEntry", new { date = model.EntryDate.ToString("yyyy-MM-dd") });
    }
}
