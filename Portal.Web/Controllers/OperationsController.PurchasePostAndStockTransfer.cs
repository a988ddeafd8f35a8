/*
 * Records purchase entries and prepares the stock-transfer form for a signed-in outlet user. Both
 * actions resolve the current user first and send anyone without an outlet back to the home page.
 * Purchase checks that the chosen item is assigned to that outlet. On any validation error it
 * shows the form again with the outlet's item list; otherwise it stores a purchase with a computed
 * amount and redirects. StockTransfer fills its dropdowns through LoadStockTransferLookups, scoped
 * to the user's outlet and group.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers;

[Authorize(Roles = "OutletUser")]
public partial class OperationsController : Controller
{
    // POST /Operations/Purchase
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Purchase(PurchaseViewModel model)
    {
        ViewData["Title"]     = "Purchase Entry";
        ViewData["ActiveNav"] = "Purchase";

        var user = await _users.GetUserAsync(User);
        // A null user and a user without an outlet both take this redirect, so the outlet value
        // below can be read directly.
        if (user?.OutletID is null) return RedirectToAction("Index", "Home");

        var outletId = user.OutletID.Value;
        var groupId  = user.GroupID;

        // Verify item belongs to this outlet
        var allowed = await _db.OutletItems.AnyAsync(oi =>
            oi.OutletID == outletId && oi.ItemID == model.ItemID);

        // The assignment check adds a model error instead of returning, so it is reported together
        // with any binding or validation errors.
        if (!allowed)
            ModelState.AddModelError("ItemID", "Selected item is not assigned to your outlet.");

        if (!ModelState.IsValid)
        {
            // The item list is rebuilt only on the failure path, because the re-rendered form
            // needs it; each entry pairs ItemID with a brand name plus bottle size.
            ViewBag.Items = await _db.OutletItems
                .Include(oi => oi.Item)
                .ThenInclude(i => i.Brand)
                .Where(oi => oi.OutletID == outletId)
                .Select(oi => new
                {
                    ItemID = oi.ItemID,
                    Name   = oi.Item.Brand.BrandName + " " + oi.Item.BottleMl + "ml"
                })
                .ToListAsync();

            return View(model);
        }

        // A box counts as 12 bottles: 2 boxes and 5 bottles at rate 100 give (24 + 5) * 100 =
        // 2900.
        var amount = ((model.BoxQty * 12) + model.BottlesQty) * model.InvoiceRate;

        _db.Purchases.Add(new Purchase
        {
            GroupID      = groupId,
            OutletID     = outletId,
            ItemID       = model.ItemID,
            PurchaseDate = model.PurchaseDate,
            OBStock      = model.OBStock,
            BoxQty       = model.BoxQty,
            BottlesQty   = model.BottlesQty,
            InvoiceRate  = model.InvoiceRate,
            Amount       = amount,
            AROED        = model.AROED,
            TCS          = model.TCS
        });

        await _db.SaveChangesAsync();

        TempData["SuccessMessage"] = "Purchase entry saved.";
        // Redirecting to the GET action after saving keeps a browser refresh from posting the same
        // entry twice.
        return RedirectToAction("Purchase");
    }
	
	// GET /Operations/StockTransfer
    public async Task<IActionResult> StockTransfer()
    {
        ViewData["Title"]     = "Stock Transfer";
        ViewData["ActiveNav"] = "StockTransfer";

        var user = await _users.GetUserAsync(User);

        // Guard: outlet user with no OutletID → redirect to dashboard
        if (user?.OutletID is null)
        {
            TempData["ErrorMessage"] =
                "Stock Transfer is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var outletId = user.OutletID.Value;

        // The dropdown data travels in ViewBag, separate from the model returned below.
        await LoadStockTransferLookups(outletId, user.GroupID);

        return View(new StockTransferViewModel
        {
            OutletID = outletId,
            GroupID  = user.GroupID
        });
    }

    private async Task LoadStockTransferLookups(int outletId, int groupId)
    {
        // Option values are ItemID strings and labels join brand name and bottle size, ordered by
        // brand, then size.
        ViewBag.AvailableItems = await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item)!.ThenInclude(i => i!.Brand)
            .OrderBy(oi => oi.Item.Brand.BrandName).ThenBy(oi => oi.Item.BottleMl)
            .Select(oi => new SelectListItem(oi.Item.Brand.BrandName + " " + oi.Item.BottleMl + "ml", oi.ItemID.ToString()))
            .ToListAsync();

        // Transfer targets are the active outlets in the same group, with the user's own outlet
        // left out.
        ViewBag.OtherOutlets = await _db.Outlets
            .Where(o => o.GroupID == groupId && o.IsActive && o.OutletID != outletId)
            .OrderBy(o => o.OutletName)
            .Select(o => new SelectListItem(o.OutletName, o.OutletID.ToString()))
            .ToListAsync();
    }
}
