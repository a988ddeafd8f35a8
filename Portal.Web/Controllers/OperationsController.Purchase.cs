/*
 * Prepares the purchase entry form for an outlet user, taking the outlet and group from the user's
 * own account rather than from the request. The GET action refuses accounts without an outlet,
 * loads the outlet's items and pre-fills the model. The lookup helper also gathers the group's
 * other active outlets for the view.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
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
        /// Builds the item list and the other active outlets in the same group, excluding this
        /// outlet; names come out as brand plus size, e.g. "Brand 750ml".
        /// </summary>
        private async Task LoadPurchaseLookupsAsync(int outletId, int groupId)
        {
            // Only items assigned to this outlet are listed, in that outlet's own ItemPosition
            // order.
            ViewBag.Items = await _db.OutletItems
                .Where(oi => oi.OutletID == outletId)
                .Include(oi => oi.Item).ThenInclude(i => i.Brand)
                .OrderBy(oi => oi.ItemPosition)
                .Select(oi => new { ItemID = oi.ItemID, Name = oi.Item.Brand.BrandName + " " + oi.Item.BottleMl + "ml" })
                .ToListAsync();

            // Sorted by name; inactive outlets and the current outlet never appear.
            ViewBag.RelatedOutlets = await _db.Outlets
                .Where(o => o.GroupID == groupId && o.OutletID != outletId && o.IsActive)
                .OrderBy(o => o.OutletName)
                .Select(o => new { o.OutletID, o.OutletName })
                .ToListAsync();
        }

        [HttpGet]
        public async Task<IActionResult> Purchase()
        {
            ViewData["Title"] = "Purchase Entry";
            ViewData["ActiveNav"] = "Purchase";

            var currentUser = await _users.GetUserAsync(User);
            // Accounts in the role but without an outlet are sent home rather than shown an empty
            // form.
            if (currentUser is null || currentUser.OutletID is null)
            {
                // TempData survives the redirect, so the home page receives this message.
                TempData["ErrorMessage"] = "Purchase Entry is only accessible to Outlet User accounts with an assigned outlet.";
                return RedirectToAction(nameof(HomeController.Index), "Home");
            }

            var outletId = currentUser.OutletID.Value;

            ViewBag.Items = await _db.OutletItems
                .Include(oi => oi.Item).ThenInclude(i => i.Brand)
                .Where(oi => oi.OutletID == outletId)
                .OrderBy(oi => oi.ItemPosition)
                .Select(oi => new { ItemID = oi.ItemID, Name = oi.Item.Brand.BrandName + " " + oi.Item.BottleMl + "ml" })
                .ToListAsync();

            // Today's local date, with no time part, is the starting purchase date.
            return View(new PurchaseViewModel
            {
                OutletID = outletId,
                GroupID = currentUser.GroupID,
                PurchaseDate = DateTime.Today
            });
        }
    }
}
