/*
 * Builds the daily stock sheet for the signed-in user's outlet on one date. Users without an
 * assigned outlet are redirected home with an error. For each item linked to the outlet, taken in
 * position order, it returns the sheet row already saved for that date, or else a new row
 * pre-filled from the prior closing stock, rate tables, item defaults and that day's purchases.
 * Several queries run one after another for each item.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Operations;
using System.Security.Claims;

namespace Portal.Web.Controllers;

public partial class OperationsController : Controller
{
    // ── Main daily sheet list ─────────────────────────────────────
    public async Task<IActionResult> DailySheet(DateTime? date)
    {
        ViewData["Title"]     = "Daily Sheet";
        ViewData["ActiveNav"] = "DailySheet";

        // Dropping the time part makes the equality filters below compare against midnight of the
        // day; a missing date means today.
        var entryDate = date?.Date ?? DateTime.Today;
        var user   = await _users.GetUserAsync(User);

        // A missing user and a user without an outlet both end here.
        if (user?.OutletID == null)
        {
            TempData["ErrorMessage"] = "Daily Sheet is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var outletId = user.OutletID.Value;

        // Item and Brand are loaded eagerly because every row's name reads the brand name and
        // bottle size.
        var outletItems = await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item).ThenInclude(i => i.Brand)
            .OrderBy(oi => oi.ItemPosition)
            .ToListAsync();

        var rows = new List<DailySheetRow>();

        foreach (var oi in outletItems)
        {
            var sheet = await _db.DailySheets
                .FirstOrDefaultAsync(ds => ds.OutletID == outletId
                    && ds.ItemID   == oi.ItemID
                    && ds.EntryDate == entryDate);

            // The cast to a nullable decimal makes "no earlier sheet" come back as null rather
            // than 0, so the fallback below can tell it apart from a real zero closing.
            var previousClosing = await _db.DailySheets
                .Where(ds => ds.OutletID == outletId && ds.ItemID == oi.ItemID && ds.EntryDate < entryDate)
                .OrderByDescending(ds => ds.EntryDate)
                .Select(ds => (decimal?)ds.ClosingStock)
                .FirstOrDefaultAsync();

            // Retail rate and opening stock for this outlet and item
            var ratesRow = await _db.RetailRates
                .Where(r => r.OutletID == outletId && r.ItemID == oi.ItemID)
                .Select(r => new { r.RetailRate, r.OpeningStock })
                .FirstOrDefaultAsync();

            // The latest earlier closing stock wins, then the outlet's opening stock, then 0; for
            // example, with no earlier sheet and an opening stock of 40, the result is 40.
            var obStock      = previousClosing ?? ratesRow?.OpeningStock ?? 0m;
            var retailRate   = ratesRow?.RetailRate ?? 0m;

            // Purchase qty: purchases for this day
            var purchaseQty = (await _db.Purchases
                .Where(p => p.OutletID == outletId && p.ItemID == oi.ItemID && p.PurchaseDate == entryDate)
                .Select(p => p.BoxQty * 12 + p.BottlesQty)
                .ToListAsync()).Sum();

            // Wholesale rate for this outlet and item
            var wholesaleRate = await _db.WholesaleRates
                .Where(w => w.OutletID == outletId && w.ItemID == oi.ItemID)
                .Select(w => w.WholesaleRate)
                .FirstOrDefaultAsync();

            // A saved row keeps its stored values, but purchase quantity and wholesale rate always
            // come from current data; purchases count 12 bottles per box, so 2 boxes and 5 bottles
            // give 29.
            rows.Add(sheet != null
                ? new DailySheetRow
                {
                    ID              = sheet.ID,
                    ItemID          = oi.ItemID,
                    ItemName        = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
                    OBStock         = sheet.OBStock,
                    PurchaseQty     = purchaseQty,
                    AddQty          = sheet.AddQty,
                    LessQty         = sheet.LessQty,
                    WholesaleQty    = sheet.WholesaleQty,
                    WholesaleRate   = wholesaleRate,
                    RetailSaleQty   = sheet.RetailSaleQty,
                    RetailRate      = sheet.RetailRate,
                    PurchaseRate    = sheet.PurchaseRate,
                    AROED           = sheet.AROED,
                    EntryDate       = entryDate,
                }
                : new DailySheetRow
                {
                    // New entry — pre-fill from rates and prior-day closing
                    ItemID        = oi.ItemID,
                    ItemName      = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
                    OBStock       = obStock,
                    PurchaseQty   = purchaseQty,
                    RetailRate    = retailRate,
                    WholesaleRate = wholesaleRate,
                    PurchaseRate  = oi.Item.InvoiceRate,
                    AROED         = oi.Item.AROED,
                    EntryDate     = entryDate,
                });
        }

        // GroupID is taken from the user, not the outlet.
        return View(new DailySheetViewModel
        {
            Rows       = rows,
            EntryDate  = entryDate,
            OutletID   = outletId,
            GroupID    = user.GroupID,
        });
    }
}
