/*
 * Builds the outlet user's wholesale entry grid for one day and records stock transfers into or
 * out of that outlet. Both actions resolve the signed-in user's outlet first and refuse users
 * without one. GetDailySheetDefaults supplies the per-item daily figures that fill each entry row.
 * It also supplies the starting values when a transfer lands on a day that has no sheet yet. A
 * transfer row and any daily sheet change are saved together by one SaveChangesAsync call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers
{
    [Authorize(Roles = "OutletUser")]
    public partial class OperationsController : Controller
    {
        /// <summary>
        /// Shows one row per item assigned to the outlet, in ItemPosition order, filled from the
        /// daily sheet figures for the chosen date.
        /// </summary>
        public async Task<IActionResult> WholesaleEntry(DateTime? date)
        {
            ViewData["Title"] = "Wholesale Entry";
            ViewData["ActiveNav"] = "WholesaleEntry";

            // A missing date falls back to today, and the time part is dropped so the date matches
            // sheets stored by day.
            var entryDate = (date ?? DateTime.Today).Date;
            var user = await _users.GetUserAsync(User);
            // Covers both an unresolved user and a user with no assigned outlet.
            if (user?.OutletID == null)
            {
                TempData["ErrorMessage"] = "Wholesale Entry is only accessible to Outlet User accounts with an assigned outlet.";
                return RedirectToAction("Index", "Home");
            }

            var outletId = user.OutletID.Value;
            // Brand is loaded eagerly because each row's display name is built from it.
            var outletItems = await _db.OutletItems
                .Include(oi => oi.Item)
                .ThenInclude(i => i.Brand)
                .Where(oi => oi.OutletID == outletId)
                .OrderBy(oi => oi.ItemPosition)
                .ToListAsync();

            var rows = new List<WholesaleEntryRow>();
            // One closed item sheet marks the whole grid as closed, so the flag is true as soon as
            // any item reports closed.
            var isClosed = false;

            foreach (var oi in outletItems)
            {
                var defaults = await GetDailySheetDefaults(outletId, oi.ItemID, entryDate);
                if (defaults.IsClosed)
                    isClosed = true;

                // The name joins brand and bottle size, so a 750 ml bottle shows as the brand name
                // followed by "750ml"; with no brand it starts with a blank.
                rows.Add(new WholesaleEntryRow
                {
                    ID            = defaults.ID,
                    ItemID        = oi.ItemID,
                    ItemName      = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
                    OBStock       = defaults.OBStock,
                    PurchaseQty   = defaults.PurchaseQty,
                    AddQty        = defaults.AddQty,
                    LessQty       = defaults.LessQty,
                    RetailSaleQty = defaults.RetailSaleQty,
                    RetailRate    = defaults.RetailRate,
                    PurchaseRate  = defaults.PurchaseRate,
                    AROED         = defaults.AROED,
                    WholesaleQty  = defaults.WholesaleQty,
                    WholesaleRate = defaults.WholesaleRate,
                });
            }

            return View(new WholesaleEntryViewModel
            {
                Rows     = rows,
                EntryDate = entryDate,
                OutletID  = outletId,
                GroupID   = user.GroupID,
                IsClosed  = isClosed,
            });
        }

        /// <summary>
        /// The posted form must carry a valid antiforgery token before the transfer is processed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StockTransfer(StockTransferViewModel model)
        {
            ViewData["Title"] = "Stock Transfer";
            ViewData["ActiveNav"] = "StockTransfer";

            var user = await _users.GetUserAsync(User);
            if (user?.OutletID == null)
                return RedirectToAction("Index", "Home");

            var outletId = user.OutletID.Value;
            var groupId = user.GroupID;

            // Rejects items that are not assigned to this user's outlet, even if the posted ID
            // exists.
            var itemBelongsToOutlet = await _db.OutletItems.AnyAsync(oi => oi.OutletID == outletId && oi.ItemID == model.ItemID);
            if (!itemBelongsToOutlet)
                ModelState.AddModelError(nameof(StockTransferViewModel.ItemID), "Selected item is not assigned to your outlet.");

            // The comparison is exact and case-sensitive, so "in" fails.
            if (model.Direction != "In" && model.Direction != "Out")
                ModelState.AddModelError(nameof(StockTransferViewModel.Direction), "Direction must be In or Out.");

            // The other outlet, when given, must be one the form offers: another active outlet of the group.
            if (model.RelatedOutletID is int related && !await _db.Outlets.AnyAsync(o => o.OutletID == related && o.GroupID == groupId && o.IsActive && o.OutletID != outletId))
                ModelState.AddModelError(nameof(StockTransferViewModel.RelatedOutletID), "Select another outlet of your group.");

            // On any error the dropdown lookups are reloaded, because the redisplayed view needs
            // them.
            if (!ModelState.IsValid)
            {
                await LoadStockTransferLookups(outletId, groupId);
                return View(model);
            }

            // Only staged here; it is written together with the sheet update at SaveChangesAsync.
            _db.StockTransfers.Add(new StockTransfer
            {
                GroupID = groupId,
                OutletID = outletId,
                ItemID = model.ItemID,
                TransferDate = model.TransferDate,
                Direction = model.Direction,
                Qty = model.Qty,
                RelatedOutletID = model.RelatedOutletID,
                Reason = model.Reason ?? string.Empty,
            });

            // A daily sheet is identified by outlet, item and calendar date.
            var sheet = await _db.DailySheets.FirstOrDefaultAsync(ds =>
                ds.OutletID == outletId &&
                ds.ItemID == model.ItemID &&
                ds.EntryDate == model.TransferDate.Date);

            if (sheet == null)
            {
                // With no sheet yet, one is created from the defaults with the transfer folded in.
                // For example, OB 10, purchase 5, add 0, less 0 and In 3 give AddQty 3 and Total
                // 18. Closing stock is Total minus wholesale and retail quantities.
                var defaults = await GetDailySheetDefaults(outletId, model.ItemID, model.TransferDate.Date);
                var newAddQty = defaults.AddQty + (model.Direction == "In" ? model.Qty : 0);
                var newLessQty = defaults.LessQty + (model.Direction == "Out" ? model.Qty : 0);
                var newTotal = defaults.OBStock + defaults.PurchaseQty + newAddQty - newLessQty;

                _db.DailySheets.Add(new DailySheet
                {
                    GroupID        = groupId,
                    OutletID       = outletId,
                    ItemID         = model.ItemID,
                    EntryDate      = model.TransferDate.Date,
                    OBStock        = defaults.OBStock,
                    PurchaseQty    = defaults.PurchaseQty,
                    AddQty         = newAddQty,
                    LessQty        = newLessQty,
                    Total          = newTotal,
                    WholesaleQty   = defaults.WholesaleQty,
                    WholeSaleAmount = defaults.WholesaleQty * defaults.WholesaleRate,
                    RetailSaleQty  = defaults.RetailSaleQty,
                    RetailSaleAmount = defaults.RetailSaleQty * defaults.RetailRate,
                    RetailRate     = defaults.RetailRate,
                    PurchaseRate   = defaults.PurchaseRate,
                    AROED          = defaults.AROED,
                    ClosingStock   = newTotal - defaults.WholesaleQty - defaults.RetailSaleQty,
                });
            }
            else if (!sheet.IsClosed)
            {
                // Validation has already limited Direction to In or Out, so anything other than In
                // here is Out.
                if (model.Direction == "In")
                    sheet.AddQty += model.Qty;
                else
                    sheet.LessQty += model.Qty;

                // Total and closing stock are recomputed from the stored fields rather than
                // adjusted, so they stay consistent with the other columns.
                sheet.Total = sheet.OBStock + sheet.PurchaseQty + sheet.AddQty - sheet.LessQty;
                sheet.ClosingStock = sheet.Total - sheet.WholesaleQty - sheet.RetailSaleQty;
                // Clearing the synced flag marks the edited sheet as changed. When the sheet is
                // closed, the transfer is still saved but the sheet is left unchanged.
                sheet.IsSynced = false;
                sheet.UpdatedAtUtc = DateTime.UtcNow;
            }

            await _db.SaveChangesAsync();

            TempData["SuccessMessage"] = "Stock transfer recorded.";
            // Redirecting after a successful post means a browser refresh does not submit the
            // transfer again.
            return RedirectToAction(nameof(StockTransfer));
        }
    }
}
