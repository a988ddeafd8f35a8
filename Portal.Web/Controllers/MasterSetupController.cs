/*
 * Runs the admin setup screens: creating a group with its first admin user, outlets, outlet users,
 * and brands with their items; assigning items, retail rates and opening stock to outlets; and
 * upserting wholesale rates. It also serves JSON lookups for dependent dropdowns. Each POST
 * repeats its GET's ViewData keys, validates, and on failure rebuilds the ViewBag dropdowns before
 * showing the form again, because ViewBag does not survive a post. GroupSuperAdmin callers are
 * scoped to their own group by IsWithinCallerGroup on writes, and by LoadGroups and the AJAX
 * helpers on reads. All of these resolve the caller through UserManager.GetUserAsync. Successful
 * writes go through AppDbContext, set a TempData success message and redirect to a SystemMgmt
 * listing page.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Application.Interfaces;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.MasterSetup;

namespace Portal.Web.Controllers
{
    /// <summary>
    /// Master Setup controller — create Super Admin (single), Outlet, Brand,
    /// User, plus outlet-item assignment, wholesale rate entry, and modal AJAX helpers.
    /// </summary>
    [Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
    public class MasterSetupController(
        AppDbContext db,
        UserManager<AppUser> users,
        IActivityLogService log) : Controller
    {
        private readonly AppDbContext _db = db;
        private readonly UserManager<AppUser> _users = users;
        private readonly IActivityLogService _log = log;

        // ─────────────────────────────────────────────────────────────
        // CREATE SUPER ADMIN (creates group + first admin user atomically)
        // ─────────────────────────────────────────────────────────────

        /// <summary>GET: Create Super Admin form. Platform admins only.</summary>
        [HttpGet]
        [Authorize(Roles = "PlatformSuperAdmin")]
        public IActionResult CreateSuperAdmin()
        {
            // The POST action sets these same two keys, so a form shown again after a validation
            // error has the same title and navigation state.
            ViewData["Title"] = "Create Super Admin";
            ViewData["ActiveNav"] = "CreateSuperAdmin";
            return View();
        }

        /// <summary>
        /// POST: Atomically creates a GroupMaster + a GroupSuperAdmin user in one transaction.
        /// If either fails, the other is rolled back — no orphaned records.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "PlatformSuperAdmin")]
        public async Task<IActionResult> CreateSuperAdmin(CreateSuperAdminViewModel model)
        {
            ViewData["Title"] = "Create Super Admin";
            ViewData["ActiveNav"] = "CreateSuperAdmin";

            // Annotation validation runs before any database work; returning View(model) sends
            // back the values the user entered.
            if (!ModelState.IsValid)
                return View(model);

            // The username is checked before the transaction opens, so a taken name never creates
            // a group row.
            var existing = await _users.FindByNameAsync(model.UserName);
            if (existing is not null)
            {
                ModelState.AddModelError("UserName", "Username is already taken.");
                return View(model);
            }

            // Wrap in a DB transaction so group + user are atomic
            await using var tx = await _db.Database.BeginTransactionAsync();

            // The catch rethrows unchanged, so any exception from SaveChangesAsync, CreateAsync or
            // AddToRoleAsync leaves the transaction uncommitted when it is disposed.
            try
            {
                var group = new GroupMaster
                {
                    GroupName = model.GroupName,
                    ContactPerson = model.ContactPerson,
                    EmailID = model.EmailID,
                    WhatsAppNo = model.WhatsAppNo,
                    Place = model.Place
                };

                // The group is saved inside the transaction so its database-generated GroupID
                // exists for the new user's GroupID, while remaining undoable if a later step
                // fails.
                _db.Groups.Add(group);
                await _db.SaveChangesAsync(); // get GroupID

                var user = new AppUser
                {
                    UserName = model.UserName,
                    DisplayName = model.UserName,
                    GroupID = group.GroupID,
                    UserType = "GroupSuperAdmin"
                };

                var result = await _users.CreateAsync(user, model.Password);

                // When Identity rejects the user, for example under its password rules, the group
                // saved above is rolled back. Each error is added under the empty key so it
                // appears in the form's summary rather than beside a field.
                if (!result.Succeeded)
                {
                    await tx.RollbackAsync();
                    foreach (var e in result.Errors)
                        ModelState.AddModelError(string.Empty, e.Description);
                    return View(model);
                }

                // The role is added before the commit, and its name matches the UserType string
                // set on the user.
                await _users.AddToRoleAsync(user, "GroupSuperAdmin");
                await tx.CommitAsync();

                // Logging runs only after the commit. The actor is the signed-in name, or "System"
                // when the identity has no name.
                await _log.LogAsync("User", "Created",
                    $"Super Admin '{model.UserName}' created for Group '{model.GroupName}'",
                    User.Identity?.Name ?? "System");

                TempData["SuccessMessage"] = $"Super Admin '{model.UserName}' created successfully.";
                // nameof ties the redirect to the SystemMgmtController action name, so renaming
                // that action updates this target.
                return RedirectToAction(nameof(SystemMgmtController.Users), "SystemMgmt");
            }
            catch
            {
                // tx disposed via using — auto-rollback if not committed
                throw;
            }
        }

        // ─────────────────────────────────────────────────────────────
        // CREATE OUTLET
        // ─────────────────────────────────────────────────────────────

        /// <summary>GET: Create Outlet form.</summary>
        [HttpGet]
        public async Task<IActionResult> CreateOutlet()
        {
            ViewData["Title"] = "Create Outlet";
            ViewData["ActiveNav"] = "CreateOutlet";
            // LoadGroups fills ViewBag.Groups; a GroupSuperAdmin caller with a GroupID sees only
            // their own group.
            await LoadGroups();
            return View();
        }

        /// <summary>POST: Create Outlet.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateOutlet(CreateOutletViewModel model)
        {
            ViewData["Title"] = "Create Outlet";
            ViewData["ActiveNav"] = "CreateOutlet";

            // Passing a null outlet limits the check to the group. A PlatformSuperAdmin always
            // passes. The error is attached to GroupID so it shows beside the group dropdown, and
            // it makes the ModelState check below fail.
            if (!await IsWithinCallerGroup(model.GroupID, null))
                ModelState.AddModelError(nameof(model.GroupID), "Select a group you manage.");

            if (!ModelState.IsValid)
            {
                // The group dropdown must be rebuilt before redisplay, because ViewBag from the
                // GET request is gone.
                await LoadGroups();
                return View(model);
            }

            // Optional fields are coalesced to empty strings, so those columns get "" instead of
            // null; the form's PhoneNos is stored as ContactNos.
            var outlet = new OutletMaster
            {
                GroupID = model.GroupID,
                OutletName = model.OutletName,
                Address = model.Address,
                Place = model.Place,
                RegNumber = model.RegNumber ?? string.Empty,
                GSTIN = model.GSTIN ?? string.Empty,
                ContactNos = model.PhoneNos ?? string.Empty,
                RetailerCode = model.RetailerCode ?? string.Empty,
                KSBCLLoginPassword = model.KSBCLLoginPassword ?? string.Empty
            };

            _db.Outlets.Add(outlet);
            await _db.SaveChangesAsync();
            await _log.LogAsync("Outlet", "Created", $"Outlet '{model.OutletName}' created", User.Identity?.Name ?? "System");

            TempData["SuccessMessage"] = $"Outlet '{model.OutletName}' created successfully.";
            return RedirectToAction(nameof(SystemMgmtController.Outlets), "SystemMgmt");
        }

        // ─────────────────────────────────────────────────────────────
        // CREATE USER (non-SuperAdmin)
        // ─────────────────────────────────────────────────────────────

        /// <summary>GET: Create User form.</summary>
        [HttpGet]
        public async Task<IActionResult> CreateUser()
        {
            ViewData["Title"] = "Create User";
            ViewData["ActiveNav"] = "CreateUser";
            await LoadGroups();
            return View();
        }

        /// <summary>POST: Create a POS/Outlet user.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateUser(CreateUserViewModel model)
        {
            ViewData["Title"] = "Create User";
            ViewData["ActiveNav"] = "CreateUser";

            // With an outlet given, the check also requires that outlet to belong to the chosen
            // group. For example, a caller in group 5 posting group 5 with an outlet that belongs
            // to group 7 is rejected.
            if (!await IsWithinCallerGroup(model.GroupID, model.OutletID))
                ModelState.AddModelError(nameof(model.GroupID), "Select a group and outlet you manage.");

            if (!ModelState.IsValid)
            {
                await LoadGroups();
                return View(model);
            }

            // The user takes both the posted group and outlet IDs, and the fixed type
            // "OutletUser", which matches the role added below.
            var user = new AppUser
            {
                UserName = model.UserName,
                DisplayName = model.UserName,
                GroupID = model.GroupID,
                OutletID = model.OutletID,
                UserType = "OutletUser"
            };

            var result = await _users.CreateAsync(user, model.Password);
            // No transaction is opened here, so a rejected user leaves nothing behind; Identity's
            // errors are shown and the groups dropdown is reloaded.
            if (!result.Succeeded)
            {
                foreach (var e in result.Errors)
                    ModelState.AddModelError(string.Empty, e.Description);
                await LoadGroups();
                return View(model);
            }

            // The role is added only after CreateAsync succeeds, since a user must exist before a
            // role can be assigned.
            await _users.AddToRoleAsync(user, "OutletUser");
            await _log.LogAsync("User", "Created", $"User '{model.UserName}' created", User.Identity?.Name ?? "System");

            TempData["SuccessMessage"] = $"User '{model.UserName}' created successfully.";
            return RedirectToAction(nameof(SystemMgmtController.Users), "SystemMgmt");
        }

        // ─────────────────────────────────────────────────────────────
        // CREATE BRAND (with items + prices)
        // ─────────────────────────────────────────────────────────────

        /// <summary>GET: Create Brand form — loads category list for dropdown.</summary>
        [HttpGet]
        public async Task<IActionResult> CreateBrand()
        {
            ViewData["Title"] = "Create Brand";
            ViewData["ActiveNav"] = "CreateBrand";
            await LoadCategories();
            return View(new CreateBrandViewModel());
        }

        /// <summary>
        /// POST: Create BrandMaster and all selected ItemMasters.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateBrand(CreateBrandViewModel model)
        {
            ViewData["Title"] = "Create Brand";
            ViewData["ActiveNav"] = "CreateBrand";

            // The duplicate name check runs before the ModelState test, so its error is reported
            // together with any annotation errors.
            if (_db.Brands.Any(b => b.BrandName == model.BrandName))
                ModelState.AddModelError(nameof(model.BrandName), "A brand with this name already exists.");

            if (!ModelState.IsValid)
            {
                await LoadCategories();
                return View(model);
            }

            var brand = new BrandMaster
            {
                BrandName = model.BrandName,
                CategoryID = model.CategoryID
            };

            // The brand is saved first so that its generated BrandID can be written into each item
            // row.
            _db.Brands.Add(brand);
            await _db.SaveChangesAsync(); // get BrandID

            // Only rows flagged IsSelected become items; with none selected, the brand is saved
            // without items. Each item copies the brand name into BrandDescription.
            foreach (var row in model.Items.Where(r => r.IsSelected))
            {
                _db.Items.Add(new ItemMaster
                {
                    BrandID = brand.BrandID,
                    BrandDescription = model.BrandName,
                    BottleMl = row.BottleMl,
                    InvoiceRate = row.InvoiceRate,
                    AROED = row.AROED,
                    KSBCLItemCode = row.KSBCLItemCode,
                    MRP = row.MRP
                });
            }

            // The items are written in a second save call, after the brand row already exists.
            await _db.SaveChangesAsync();
            await _log.LogAsync("Brand", "Created", $"Brand '{model.BrandName}' created with items", User.Identity?.Name ?? "System");

            TempData["SuccessMessage"] = $"Brand '{model.BrandName}' created successfully.";
            return RedirectToAction(nameof(SystemMgmtController.Brands), "SystemMgmt");
        }

        // ─────────────────────────────────────────────────────────────
        // SET ITEMS FOR OUTLET
        // ─────────────────────────────────────────────────────────────

        /// <summary>GET: Set Items For Outlet form.</summary>
        [HttpGet]
        public async Task<IActionResult> SetItemsForOutlet()
        {
            ViewData["Title"] = "Set Items For Outlet";
            ViewData["ActiveNav"] = "SetItemsForOutlet";
            await LoadGroups();
            // The brand dropdown binds BrandID as the value and BrandName as the text; the POST
            // rebuilds it the same way on failure.
            ViewBag.Brands = new SelectList(
                await _db.Brands.OrderBy(b => b.BrandName).ToListAsync(),
                "BrandID", "BrandName");
            return View(new SetItemsForOutletViewModel());
        }

        /// <summary>
        /// POST: Assign selected items to an outlet with position, retail rate, and opening stock.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SetItemsForOutlet(SetItemsForOutletViewModel model)
        {
            ViewData["Title"] = "Set Items For Outlet";
            ViewData["ActiveNav"] = "SetItemsForOutlet";

            // Both the group and the outlet are checked, so items cannot be attached to an outlet
            // outside the caller's group.
            if (!await IsWithinCallerGroup(model.GroupID, model.OutletID))
                ModelState.AddModelError(nameof(model.GroupID), "Select a group and outlet you manage.");

            if (!ModelState.IsValid)
            {
                await LoadGroups();
                // The groups and brands dropdowns are both rebuilt, because neither is kept across
                // the post.
                ViewBag.Brands = new SelectList(
                    await _db.Brands.OrderBy(b => b.BrandName).ToListAsync(),
                    "BrandID", "BrandName");
                return View(model);
            }

            // New items are placed after the outlet's last position. For example, adding two new
            // items to an outlet whose items hold positions 1 to 3 gives them positions 4 and 5.
            int position = (await _db.OutletItems.Where(x => x.OutletID == model.OutletID).MaxAsync(x => (int?)x.ItemPosition) ?? 0) + 1;
            // Each selected row causes two lookups. The item link is inserted only when it is
            // missing, and position advances only on an insert. The rate is upserted in both
            // cases. For example, with positions 1 to 3 taken and rows for an already linked item
            // and a new one, only the new item is linked, at position 4.
            foreach (var row in model.Items.Where(r => r.IsSelected))
            {
                // This existence check queries the database, so it sees only links that were saved
                // before this request.
                var exists = await _db.OutletItems
                    .AnyAsync(x => x.OutletID == model.OutletID && x.ItemID == row.ItemID);

                if (!exists)
                {
                    _db.OutletItems.Add(new OutletItemMaster
                    {
                        GroupID = model.GroupID,
                        OutletID = model.OutletID,
                        ItemID = row.ItemID,
                        ItemPosition = position++
                    });
                }

                // Retail rates are keyed on the pair OutletID and ItemID, so each outlet has one
                // rate row per item.
                var rate = await _db.RetailRates
                    .FirstOrDefaultAsync(x => x.OutletID == model.OutletID && x.ItemID == row.ItemID);

                if (rate is null)
                {
                    _db.RetailRates.Add(new RetailRateMaster
                    {
                        GroupID = model.GroupID,
                        OutletID = model.OutletID,
                        ItemID = row.ItemID,
                        RetailRate = row.RetailRate,
                        OpeningStock = row.OpeningStock
                    });
                }
                else
                {
                    // An existing rate row is overwritten, including OpeningStock, and its
                    // UpdatedAtUtc is stamped with the current UTC time.
                    rate.RetailRate = row.RetailRate;
                    rate.OpeningStock = row.OpeningStock;
                    rate.UpdatedAtUtc = DateTime.UtcNow;
                }
            }

            // A single save writes every new link, new rate and updated rate from the loop
            // together.
            await _db.SaveChangesAsync();
            await _log.LogAsync("OutletItem", "Created", $"Items set for outlet ID {model.OutletID}", User.Identity?.Name ?? "System");

            TempData["SuccessMessage"] = "Items saved for outlet successfully.";
            // After saving, the user goes to the item settings list rather than back to this form.
            return RedirectToAction(nameof(SystemMgmtController.ItemSettings), "SystemMgmt");
        }

        // ─────────────────────────────────────────────────────────────
        // WHOLESALE RATE
        // ─────────────────────────────────────────────────────────────

        /// <summary>GET: Wholesale Rate entry form.</summary>
        [HttpGet]
        public async Task<IActionResult> WholesaleRate()
        {
            ViewData["Title"] = "Wholesale Rate";
            ViewData["ActiveNav"] = "WholesaleRate";
            await LoadGroups();
            return View(new WholesaleRateViewModel());
        }

        /// <summary>
        /// POST: Upsert wholesale rate for an outlet+item.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> WholesaleRate(WholesaleRateViewModel model)
        {
            ViewData["Title"] = "Wholesale Rate";
            ViewData["ActiveNav"] = "WholesaleRate";

            // The same group and outlet check as the other write actions runs before the upsert.
            if (!await IsWithinCallerGroup(model.GroupID, model.OutletID))
                ModelState.AddModelError(nameof(model.GroupID), "Select a group and outlet you manage.");

            if (!ModelState.IsValid)
            {
                await LoadGroups();
                return View(model);
            }

            // One wholesale rate exists per pair of OutletID and ItemID; the form's
            // WholesaleRateValue fills the entity's WholesaleRate property.
            var existing = await _db.WholesaleRates
                .FirstOrDefaultAsync(x => x.OutletID == model.OutletID && x.ItemID == model.ItemID);

            if (existing is null)
            {
                _db.WholesaleRates.Add(new WholesaleRateMaster
                {
                    GroupID = model.GroupID,
                    OutletID = model.OutletID,
                    ItemID = model.ItemID,
                    WholesaleRate = model.WholesaleRateValue
                });
            }
            else
            {
                // An update changes only the rate and its UTC timestamp; the group and outlet on
                // the existing row stay as they are.
                existing.WholesaleRate = model.WholesaleRateValue;
                existing.UpdatedAtUtc = DateTime.UtcNow;
            }

            // The upsert is saved and the user is redirected to the outlets list with a success
            // message.
            await _db.SaveChangesAsync();
            TempData["SuccessMessage"] = "Wholesale rate saved.";
            return RedirectToAction(nameof(SystemMgmtController.Outlets), "SystemMgmt");
        }

        // ─────────────────────────────────────────────────────────────
        // Modal AJAX helpers
        // ─────────────────────────────────────────────────────────────

        /// <summary>AJAX GET: returns outlets for the selected group as JSON.</summary>
        [HttpGet]
        public async Task<IActionResult> GetOutletsByGroup(int groupId)
        {
            // GroupSuperAdmins can only fetch outlets for their own group
            if (User.IsInRole("GroupSuperAdmin"))
            {
                // The caller is loaded from the current claims principal. A missing user or a
                // different group returns an empty JSON array instead of an error, so the dropdown
                // is simply left empty.
                var caller = await _users.GetUserAsync(User);
                if (caller?.GroupID != groupId) return Json(Array.Empty<object>());
            }
            // The Select projection keeps the query to the two columns the dropdown needs, ordered
            // by outlet name.
            var outlets = await _db.Outlets
                .Where(o => o.GroupID == groupId)
                .OrderBy(o => o.OutletName)
                .Select(o => new { o.OutletID, o.OutletName })
                .ToListAsync();
            return Json(outlets);
        }

        /// <summary>AJAX GET: returns items for the selected brand as JSON.</summary>
        [HttpGet]
        public async Task<IActionResult> GetItemsByBrand(int brandId)
        {
            // This lookup has no role check; it returns each item of the brand ordered by bottle
            // size, with the fields that fill the brand's item grid.
            var items = await _db.Items
                .Where(i => i.BrandID == brandId)
                .OrderBy(i => i.BottleMl)
                .Select(i => new { i.ItemID, i.BottleMl, i.InvoiceRate, i.AROED, i.KSBCLItemCode })
                .ToListAsync();
            return Json(items);
        }

        /// <summary>AJAX GET: returns items already assigned to a specific outlet.</summary>
        [HttpGet]
        public async Task<IActionResult> GetOutletItems(int outletId)
        {
            // GroupSuperAdmins can only fetch items for outlets in their own group
            if (User.IsInRole("GroupSuperAdmin"))
            {
                // The caller is resolved the same way as in GetOutletsByGroup before the outlet's
                // group is compared with theirs.
                var caller = await _users.GetUserAsync(User);
                // The (int?) cast makes a missing outlet yield null instead of 0, so it cannot
                // match a caller whose GroupID is set.
                var outletGroupId = await _db.Outlets
                    .Where(o => o.OutletID == outletId)
                    .Select(o => (int?)o.GroupID)
                    .FirstOrDefaultAsync();
                if (outletGroupId != caller?.GroupID) return Json(Array.Empty<object>());
            }
            // The projection follows the Item navigation inside the query, so the related item
            // fields are read without an explicit Include.
            var items = await _db.OutletItems
                .Where(oi => oi.OutletID == outletId)
                .Select(oi => new { oi.ItemID, oi.Item.BottleMl, oi.Item.BrandDescription })
                .ToListAsync();
            return Json(items);
        }

        // ─────────────────────────────────────────────────────────────
        // Private helpers
        // ─────────────────────────────────────────────────────────────

        /// <summary>Populates ViewBag.Groups for the current user's scope (GroupSuperAdmin sees only own group).</summary>
        private async Task LoadGroups()
        {
            // Filtering is applied after OrderBy, so the scoped list keeps alphabetical order by
            // group name.
            IQueryable<GroupMaster> query = _db.Groups.OrderBy(g => g.GroupName);
            if (User.IsInRole("GroupSuperAdmin"))
            {
                var caller = await _users.GetUserAsync(User);
                // The filter is added only when the caller has a GroupID. The captured caller
                // value is translated into the SQL query.
                if (caller?.GroupID is not null)
                    query = query.Where(g => g.GroupID == caller.GroupID);
            }
            // The dropdown binds GroupID as the value and GroupName as the text, which are the
            // names the views' select lists read.
            ViewBag.Groups = new SelectList(await query.ToListAsync(), "GroupID", "GroupName");
        }

        /// <summary>
        /// GroupSuperAdmins may only write to their own group and to outlets in it.
        /// </summary>
        private async Task<bool> IsWithinCallerGroup(int? groupId, int? outletId)
        {
            // This class admits only PlatformSuperAdmin and GroupSuperAdmin, so any caller who is
            // not a GroupSuperAdmin is a platform admin here and is allowed through.
            if (!User.IsInRole("GroupSuperAdmin")) return true;
            var caller = await _users.GetUserAsync(User);
            // A caller with no group, or a posted group that differs from theirs, fails. A null
            // posted groupId fails for the same reason, since it cannot equal a set GroupID.
            if (caller?.GroupID is null || caller.GroupID != groupId) return false;
            // Actions that write only at group level pass a null outletId and stop after the group
            // check.
            if (outletId is null) return true;
            // A missing outlet yields null through the cast and fails the comparison below, just
            // as an outlet in another group does.
            var outletGroupId = await _db.Outlets
                .Where(o => o.OutletID == outletId)
                .Select(o => (int?)o.GroupID)
                .FirstOrDefaultAsync();
            // For example, a caller in group 5 with an outlet in group 5 passes, while an outlet
            // in group 7, or no such outlet, fails.
            return outletGroupId == caller.GroupID;
        }

        /// <summary>Populates ViewBag.Categories for the brand create dropdown.</summary>
        private async Task LoadCategories()
        {
            // Categories are listed alphabetically, with CategoryID as the value and CategoryName
            // as the text, for the brand form's dropdown.
            ViewBag.Categories = new SelectList(
                await _db.Categories.OrderBy(c => c.CategoryName).ToListAsync(),
                "CategoryID", "CategoryName");
        }
    }
}
