/*
 * Lets an outlet user enter stock purchases for a date. The GET action builds one editable row per
 * item assigned to the user's outlet, in item-position order, and the POST action turns submitted
 * rows into Purchase records. Both actions send users without an assigned outlet back to the home
 * page. The POST takes invoice rate and AROED from the outlet's catalog, not from the posted rows,
 * and saves all rows in one SaveChangesAsync call. It then redirects to the GET for the same date.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Infrastructure.Data;
using Portal.Domain.Entities;
using Portal.Web.Models.Operations;

namespace Portal.Web.Controllers;

[Authorize(Roles = "OutletUser")]
public partial class OperationsController : Controller
{
    public async Task<IActionResult> ImportPurchase(DateTime? date)
    {
        ViewData["Title"] = "Import Purchase";
        ViewData["ActiveNav"] = "ImportPurchase";
        // The time part is dropped, and a missing date means today.
        DateTime purchaseDate = date?.Date ?? DateTime.Today;
        var user = await _users.GetUserAsync(User);
        // The pattern binds outletId only when a user was found and its OutletID is not null.
        if (user?.OutletID is not { } outletId)
        {
            TempData["ErrorMessage"] = "Import Purchase is only accessible to Outlet User accounts with an assigned outlet.";
            return RedirectToAction("Index", "Home");
        }

        var items = await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Include(oi => oi.Item)
            .ThenInclude(i => i.Brand)
            .OrderBy(oi => oi.ItemPosition)
            .ToListAsync();

        var rows = items.Select(oi => new ImportPurchaseRow
        {
            ItemID = oi.ItemID,
            ItemName = $"{oi.Item.Brand?.BrandName} {oi.Item.BottleMl}ml",
            InvoiceRate = oi.Item.InvoiceRate,
            AROED = oi.Item.AROED
        }).ToList();

        return View(new ImportPurchaseViewModel
        {
            Rows = rows,
            PurchaseDate = purchaseDate,
            OutletID = outletId,
            GroupID = user.GroupID
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ImportPurchase(ImportPurchaseViewModel model)
    {
        ViewData["Title"] = "Import Purchase";
        ViewData["ActiveNav"] = "ImportPurchase";
        var user = await _users.GetUserAsync(User);
        if (user?.OutletID is not { } outletId)
        {
            return RedirectToAction("Index", "Home");
        }

        int groupId = user.GroupID;
        // GroupBy with First keeps one entry per ItemID, so ToDictionary cannot throw on duplicate
        // outlet items.
        var catalog = (await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Select(oi => new { oi.ItemID, oi.Item.InvoiceRate, oi.Item.AROED })
            .ToListAsync())
            .GroupBy(x => x.ItemID)
            .ToDictionary(g => g.Key, g => g.First());
        int count = 0;
        foreach (var row in model.Rows)
        {
            if (!catalog.TryGetValue(row.ItemID, out var catalogItem)) continue;
            // A row is skipped only when both quantities are zero or less.
            if (row.BoxQty <= 0 && row.BottlesQty <= 0) continue;
            // Each box counts as 12 bottles: 2 boxes and 5 bottles make 29, which at a rate of 100
            // gives an amount of 2900.
            decimal totalBottles = row.BoxQty * 12 + row.BottlesQty;
            decimal amount = totalBottles * catalogItem.InvoiceRate;
            _db.Purchases.Add(new Purchase
            {
                GroupID = groupId,
                OutletID = outletId,
                ItemID = row.ItemID,
                PurchaseDate = model.PurchaseDate,
                OBStock = row.OBStock,
                BoxQty = row.BoxQty,
                BottlesQty = row.BottlesQty,
                InvoiceRate = catalogItem.InvoiceRate,
                Amount = amount,
                AROED = catalogItem.AROED,
                TCS = row.TCS
            });
            count++;
        }
        // This call runs even when no rows were added.
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = count > 0 ? $"Imported {count} purchase row(s)." : "No rows had quantities to import.";
        // The date is sent as yyyy-MM-dd so that the GET action can bind it again.
        return RedirectToAction(nameof(ImportPurchase), new { date = model.PurchaseDate.ToString("yyyy-MM-dd") });
    }
}
