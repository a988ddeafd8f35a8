/*
 * Serves the closing entry page for a day, defaulting to today, to users who have an assigned
 * outlet. It loads that outlet's items in position order and builds one row per item from that
 * item's daily sheet defaults. Each row's closing stock is computed from those figures.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers
{
    public partial class OperationsController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> ClosingEntry(DateTime? date)
        {
            ViewData["Title"] = "Closing Entry";
            ViewData["ActiveNav"] = "ClosingEntry";

            // Dropping the time part means any time on a given day resolves to that same day.
            var entryDate = (date ?? DateTime.Today).Date;
            var user = await _users.GetUserAsync(User);
            // This covers both a missing user and a user with no outlet.
            if (user?.OutletID == null)
            {
                TempData["ErrorMessage"] = "Closing Entry is only accessible to Outlet User accounts with an assigned outlet.";
                return RedirectToAction("Index", "Home");
            }

            var outletId = user.OutletID.Value;
            var items = await _db.OutletItems
                .Where(oi => oi.OutletID == outletId)
                .Include(oi => oi.Item).ThenInclude(i => i.Brand)
                .OrderBy(oi => oi.ItemPosition)
                .ToListAsync();

            var rows = new List<ClosingEntryRow>();
            // Starts true only when there are items, so an outlet with no items is never shown as
            // closed. One unclosed item clears it.
            var isClosed = items.Count > 0;
            foreach (var oi in items)
            {
                // Runs once per item, awaited in turn.
                var defaults = await GetDailySheetDefaults(outletId, oi.ItemID, entryDate);
                if (!defaults.IsClosed) isClosed = false;

                // If the item has no brand, the name begins with a space.
                rows.Add(new ClosingEntryRow
                {
                    ItemName = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
                    OBStock = defaults.OBStock,
                    PurchaseQty = defaults.PurchaseQty,
                    AddQty = defaults.AddQty,
                    LessQty = defaults.LessQty,
                    WholesaleQty = defaults.WholesaleQty,
                    RetailSaleQty = defaults.RetailSaleQty,
                    ClosingStock = defaults.OBStock + defaults.PurchaseQty + defaults.AddQty
                                   - defaults.LessQty - defaults.WholesaleQty - defaults.RetailSaleQty
                });
            }

            return View(new ClosingEntryViewModel
            {
                Rows = rows,
                EntryDate = entryDate,
                OutletID = outletId,
                GroupID = user.GroupID,
                IsClosed = isClosed
            });
        }
    }
}
