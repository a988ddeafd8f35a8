/*
 * Serves the admin pages for users, groups, outlets, brands, item settings, categories and the
 * item order of each outlet. List pages offer search and paging, and post actions edit, toggle,
 * create, delete or move rows. Every action needs one of two admin roles, and some actions narrow
 * this to the platform role alone. For the group role, list queries are filtered to the caller's
 * GroupID, and single-row actions compare the row's GroupID with the caller's before changing
 * anything. Entity changes go through the shared context with one SaveChangesAsync per request,
 * except user toggles, which go through the identity user manager. Posts end with a redirect back
 * to the matching page, carrying showInactive or outletId.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;

namespace Portal.Web.Controllers;

/// <summary>
/// Either role passes this class-level check. An action with its own Authorize attribute must also
/// pass that one, so those actions are open to the platform role only.
/// </summary>
[Authorize(Roles = "PlatformSuperAdmin,GroupSuperAdmin")]
public class SystemMgmtController : Controller
{
    /// <summary>
    /// The database context that holds groups, outlets, brands, items, categories and outlet item
    /// rows; the users list is also queried through it.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Resolves the signed-in caller so the code can read their GroupID, and loads and saves users
    /// for the toggle.
    /// </summary>
    private readonly UserManager<AppUser> _users;

    public SystemMgmtController(AppDbContext db, UserManager<AppUser> users)
    {
        _db = db;
        _users = users;
    }

    // ── Users ─────────────────────────────────────────────────────────────────

    public async Task<IActionResult> Users(string? search, bool showInactive = false, int page = 1)
    {
        ViewData["Title"] = "Users";
        ViewData["ActiveNav"] = "Users";

        // Filters are added to a query that has not run yet, so the count and the page below both
        // run in the database under the same conditions.
        var q = _db.Users.AsQueryable();
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            // Group admins see only users of their own group; the pattern int gid matches only
            // when a caller is found and has a GroupID.
            if (caller?.GroupID is int gid) q = q.Where(u => u.GroupID == gid);
        }
        if (!showInactive) q = q.Where(u => u.IsActive);
        // Search is a substring match on the user name.
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(u => u.UserName!.Contains(search));

        // The total is counted before paging so the view can work out the page count from
        // TotalCount and PageSize.
        var total = await q.CountAsync();
        // The page size is fixed at 20. Page 1 skips 0 rows; page 3 skips 40 and takes rows 41 to
        // 60 in user-name order.
        var users = await q.OrderBy(u => u.UserName).Skip((page-1)*20).Take(20).ToListAsync();
        ViewBag.Search = search; ViewBag.ShowInactive = showInactive; ViewBag.Page = page;
        ViewBag.PageSize = 20; ViewBag.TotalCount = total;
        return View(users);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleUser(string id, bool showInactive)
    {
        // An unknown id changes nothing and still redirects to the list.
        var user = await _users.FindByIdAsync(id);
        if (user is not null)
        {
            if (User.IsInRole("GroupSuperAdmin"))
            {
                var caller = await _users.GetUserAsync(User);
                // Group admins may toggle only users whose GroupID equals their own; a mismatch
                // returns Forbid before anything changes.
                if (caller?.GroupID != user.GroupID) return Forbid();
            }
            // The flag is flipped either way, so the same post both deactivates and reactivates a
            // user.
            user.IsActive = !user.IsActive;
            await _users.UpdateAsync(user);
        }
        // showInactive is passed back so the list keeps showing the same rows, including one that
        // was just deactivated.
        return RedirectToAction(nameof(Users), new { showInactive });
    }

    // ── Groups ────────────────────────────────────────────────────────────────

    public async Task<IActionResult> Groups(string? search, bool showInactive = false, int page = 1)
    {
        ViewData["Title"] = "Groups"; ViewData["ActiveNav"] = "Groups";
        // Uses the same filter, count and paging steps as Users, so a group admin's list holds at
        // most their own group.
        var q = _db.Groups.AsQueryable();
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            if (caller?.GroupID is int gid) q = q.Where(g => g.GroupID == gid);
        }
        if (!showInactive) q = q.Where(g => g.IsActive);
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(g => g.GroupName.Contains(search));
        var total = await q.CountAsync();
        var items = await q.OrderBy(g => g.GroupName).Skip((page-1)*20).Take(20).ToListAsync();
        ViewBag.Search = search; ViewBag.ShowInactive = showInactive; ViewBag.Page = page;
        ViewBag.PageSize = 20; ViewBag.TotalCount = total;
        return View(items);
    }

    /// <summary>
    /// This attribute, on top of the class check, limits group editing to the platform role.
    /// </summary>
    [HttpGet, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> EditGroup(int id)
    {
        ViewData["Title"] = "Edit Group";
        var g = await _db.Groups.FindAsync(id);
        if (g is null) return NotFound();
        // Only the editable fields are copied into a view model, so the form never binds straight
        // to the entity.
        var model = new Portal.Web.Models.SystemMgmt.EditGroupViewModel
        {
            GroupID       = g.GroupID,
            GroupName     = g.GroupName,
            ContactPerson = g.ContactPerson,
            EmailID       = g.EmailID,
            WhatsAppNo    = g.WhatsAppNo,
            Place         = g.Place,
        };
        return View(model);
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> EditGroup(Portal.Web.Models.SystemMgmt.EditGroupViewModel model)
    {
        ViewData["Title"] = "Edit Group";
        // On a validation failure the posted values are shown again and the database is not
        // touched.
        if (!ModelState.IsValid) return View(model);

        // The row is loaded again by the posted GroupID and tracked, so the field assignments
        // below become an update on SaveChangesAsync.
        var g = await _db.Groups.FindAsync(model.GroupID);
        if (g is null) return NotFound();

        g.GroupName     = model.GroupName;
        g.ContactPerson = model.ContactPerson;
        g.EmailID       = model.EmailID;
        g.WhatsAppNo    = model.WhatsAppNo;
        g.Place         = model.Place;
        await _db.SaveChangesAsync();
        // TempData lasts through the redirect, so the Groups page can show the message once.
        TempData["SuccessMessage"] = "Group updated successfully.";
        return RedirectToAction(nameof(Groups));
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> ToggleGroup(int id, bool showInactive)
    {
        var g = await _db.Groups.FindAsync(id);
        // A missing id is skipped silently, and the redirect happens either way.
        if (g is not null) { g.IsActive = !g.IsActive; await _db.SaveChangesAsync(); }
        return RedirectToAction(nameof(Groups), new { showInactive });
    }

    // ── Outlets ───────────────────────────────────────────────────────────────

    public async Task<IActionResult> Outlets(string? search, bool showInactive = false, int page = 1)
    {
        ViewData["Title"] = "Outlets"; ViewData["ActiveNav"] = "Outlets";
        // Group is included so each outlet's group can be shown in the list.
        var q = _db.Outlets.Include(o => o.Group).AsQueryable();
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            if (caller?.GroupID is int gid) q = q.Where(o => o.GroupID == gid);
        }
        if (!showInactive) q = q.Where(o => o.IsActive);
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(o => o.OutletName.Contains(search));
        var total = await q.CountAsync();
        var items = await q.OrderBy(o => o.OutletName).Skip((page-1)*20).Take(20).ToListAsync();
        ViewBag.Search = search; ViewBag.ShowInactive = showInactive; ViewBag.Page = page;
        ViewBag.PageSize = 20; ViewBag.TotalCount = total;
        return View(items);
    }

    [HttpGet]
    public async Task<IActionResult> EditOutlet(int id)
    {
        ViewData["Title"] = "Edit Outlet";
        // Ownership is checked only after the row is found, so a missing id gives NotFound rather
        // than Forbid.
        var outlet = await _db.Outlets.FindAsync(id);
        if (outlet is null) return NotFound();
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            if (caller?.GroupID != outlet.GroupID) return Forbid();
        }
        // Every group fills the dropdown, with the outlet's current group preselected.
        ViewBag.Groups = new SelectList(await _db.Groups.OrderBy(g => g.GroupName).ToListAsync(), "GroupID", "GroupName", outlet.GroupID);
        // The view model's PhoneNos carries the entity's ContactNos.
        return View(new Portal.Web.Models.SystemMgmt.EditOutletViewModel
        {
            OutletID          = outlet.OutletID,
            GroupID           = outlet.GroupID,
            OutletName        = outlet.OutletName,
            Address           = outlet.Address,
            Place             = outlet.Place,
            RegNumber         = outlet.RegNumber,
            GSTIN             = outlet.GSTIN,
            PhoneNos          = outlet.ContactNos,
            RetailerCode      = outlet.RetailerCode,
        });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> EditOutlet(Portal.Web.Models.SystemMgmt.EditOutletViewModel model)
    {
        ViewData["Title"] = "Edit Outlet";
        if (!ModelState.IsValid)
        {
            // The dropdown is rebuilt on the failure path because ViewBag does not last between
            // requests; the posted GroupID stays selected.
            ViewBag.Groups = new SelectList(await _db.Groups.OrderBy(g => g.GroupName).ToListAsync(), "GroupID", "GroupName", model.GroupID);
            return View(model);
        }

        var outlet = await _db.Outlets.FindAsync(model.OutletID);
        if (outlet is null) return NotFound();
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            // The check uses the stored outlet's GroupID, not any value posted in the model.
            if (caller?.GroupID != outlet.GroupID) return Forbid();
        }

        outlet.OutletName         = model.OutletName;
        outlet.Address            = model.Address;
        outlet.Place              = model.Place;
        // Optional fields that arrive null are stored as empty strings.
        outlet.RegNumber          = model.RegNumber  ?? string.Empty;
        outlet.GSTIN              = model.GSTIN      ?? string.Empty;
        outlet.ContactNos         = model.PhoneNos   ?? string.Empty;
        outlet.RetailerCode       = model.RetailerCode ?? string.Empty;
        // A blank password field leaves the stored password as it is, so the form can be saved
        // without entering it again.
        if (!string.IsNullOrEmpty(model.KSBCLLoginPassword))
            outlet.KSBCLLoginPassword = model.KSBCLLoginPassword;

        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Outlet updated successfully.";
        return RedirectToAction(nameof(Outlets));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleOutlet(int id, bool showInactive)
    {
        var outlet = await _db.Outlets.FindAsync(id);
        if (outlet is not null)
        {
            if (User.IsInRole("GroupSuperAdmin"))
            {
                var caller = await _users.GetUserAsync(User);
                // The same group-ownership rule as in EditOutlet applies before the flag flips.
                if (caller?.GroupID != outlet.GroupID) return Forbid();
            }
            outlet.IsActive = !outlet.IsActive;
            await _db.SaveChangesAsync();
        }
        return RedirectToAction(nameof(Outlets), new { showInactive });
    }

    // ── Brands ────────────────────────────────────────────────────────────────

    public async Task<IActionResult> Brands(string? search, bool showInactive = false, int page = 1)
    {
        ViewData["Title"] = "Brands"; ViewData["ActiveNav"] = "Brands";
        // Items and Category are included for display. This list applies no group filter, so both
        // roles see the same brands.
        var q = _db.Brands.Include(b => b.Items).Include(b => b.Category).AsQueryable();
        if (!showInactive) q = q.Where(b => b.IsActive);
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(b => b.BrandName.Contains(search));
        var total = await q.CountAsync();
        var items = await q.OrderBy(b => b.BrandName).Skip((page-1)*20).Take(20).ToListAsync();
        ViewBag.Search = search; ViewBag.ShowInactive = showInactive; ViewBag.Page = page;
        ViewBag.PageSize = 20; ViewBag.TotalCount = total;
        return View(items);
    }

    [HttpGet, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> EditBrand(int id)
    {
        ViewData["Title"] = "Edit Brand";
        // Items are loaded with the brand so the edit view can list them.
        var brand = await _db.Brands.Include(b => b.Items)
            .FirstOrDefaultAsync(b => b.BrandID == id);
        if (brand is null) return NotFound();
        // The category dropdown is sorted by name, with the brand's current category preselected.
        ViewBag.Categories = new SelectList(
            await _db.Categories.OrderBy(c => c.CategoryName).ToListAsync(),
            "CategoryID", "CategoryName", brand.CategoryID);
        return View(brand);
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> EditBrand(int brandId, string brandName, int? categoryId)
    {
        var brand = await _db.Brands.FindAsync(brandId);
        if (brand is null) return NotFound();

        // Errors are reported through TempData and a redirect to the GET form, so the values typed
        // into the form are not kept.
        if (string.IsNullOrWhiteSpace(brandName))
        {
            TempData["ErrorMessage"] = "Brand name is required.";
            return RedirectToAction(nameof(EditBrand), new { id = brandId });
        }

        // The name must be unique among the other brands. The brand's own row is left out, so
        // saving an unchanged name passes.
        var duplicate = await _db.Brands
            .AnyAsync(b => b.BrandName == brandName && b.BrandID != brandId);
        if (duplicate)
        {
            TempData["ErrorMessage"] = "A brand with that name already exists.";
            return RedirectToAction(nameof(EditBrand), new { id = brandId });
        }

        brand.BrandName   = brandName;
        // A null categoryId clears the brand's category.
        brand.CategoryID  = categoryId;
        brand.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Brand updated successfully.";
        return RedirectToAction(nameof(Brands));
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> ToggleBrand(int id, bool showInactive)
    {
        var brand = await _db.Brands.FindAsync(id);
        // Toggling also stamps UpdatedAtUtc.
        if (brand is not null) { brand.IsActive = !brand.IsActive; brand.UpdatedAtUtc = DateTime.UtcNow; await _db.SaveChangesAsync(); }
        return RedirectToAction(nameof(Brands), new { showInactive });
    }

    // ── Item Settings + Categories CRUD ─────────────────────────────────────

    public async Task<IActionResult> ItemSettings()
    {
        ViewData["Title"] = "Item Settings";
        ViewData["ActiveNav"] = "ItemSettings";
        // Lists only items of active brands, ordered by brand name and then by bottle size in ml.
        var items = await _db.Items
            .Include(i => i.Brand)
            .Where(i => i.Brand.IsActive)
            .OrderBy(i => i.Brand.BrandName)
            .ThenBy(i => i.BottleMl)
            .ToListAsync();
        return View(items);
    }

    [Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> Categories()
    {
        ViewData["Title"] = "Categories"; ViewData["ActiveNav"] = "Categories";
        // Brands and LiquorGroup are included so the list can show them, and rows are sorted by
        // DisplayOrder.
        var cats = await _db.Categories
            .Include(c => c.Brands)
            .Include(c => c.LiquorGroup)
            .OrderBy(c => c.DisplayOrder)
            .ToListAsync();
        return View(cats);
    }

    [HttpGet, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> CreateCategory()
    {
        ViewData["Title"] = "Create Category"; ViewData["ActiveNav"] = "Categories";
        // Fills the liquor group dropdown with nothing preselected for the empty form.
        await LoadLiquorGroups();
        return View(new CategoryMaster());
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> CreateCategory(string categoryName, int? liquorGroupId, int displayOrder)
    {
        ViewData["Title"] = "Create Category"; ViewData["ActiveNav"] = "Categories";
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            // The error is keyed to the categoryName field so the form shows it there, and the
            // chosen group and order are kept in the returned model.
            ModelState.AddModelError("categoryName", "Category name is required.");
            await LoadLiquorGroups();
            return View(new CategoryMaster { LiquorGroupID = liquorGroupId, DisplayOrder = displayOrder });
        }

        // The duplicate check compares the trimmed name, as it is stored.
        var exists = await _db.Categories.AnyAsync(c => c.CategoryName == categoryName.Trim());
        if (exists)
        {
            TempData["ErrorMessage"] = "A category with that name already exists.";
            return RedirectToAction(nameof(Categories));
        }

        _db.Categories.Add(new CategoryMaster
        {
            CategoryName  = categoryName.Trim(),
            LiquorGroupID = liquorGroupId,
            DisplayOrder  = displayOrder,
        });
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = $"Category '{categoryName}' created.";
        return RedirectToAction(nameof(Categories));
    }

    [HttpGet, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> EditCategory(int id)
    {
        ViewData["Title"] = "Edit Category"; ViewData["ActiveNav"] = "Categories";
        var cat = await _db.Categories.FindAsync(id);
        if (cat is null) return NotFound();
        // The dropdown preselects the category's current liquor group.
        await LoadLiquorGroups(cat.LiquorGroupID);
        return View(cat);
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> EditCategory(int id, string categoryName, int? liquorGroupId, int displayOrder)
    {
        ViewData["Title"] = "Edit Category"; ViewData["ActiveNav"] = "Categories";
        var cat = await _db.Categories.FindAsync(id);
        if (cat is null) return NotFound();

        if (string.IsNullOrWhiteSpace(categoryName))
        {
            ModelState.AddModelError("categoryName", "Category name is required.");
            // The posted group is preselected, but the returned model is the stored row, so the
            // other fields show their saved values.
            await LoadLiquorGroups(liquorGroupId);
            return View(cat);
        }

        // The name is trimmed before saving, as on create.
        cat.CategoryName  = categoryName.Trim();
        cat.LiquorGroupID = liquorGroupId;
        cat.DisplayOrder  = displayOrder;
        cat.UpdatedAtUtc  = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Category updated.";
        return RedirectToAction(nameof(Categories));
    }

    [HttpPost, ValidateAntiForgeryToken, Authorize(Roles = "PlatformSuperAdmin")]
    public async Task<IActionResult> DeleteCategory(int id)
    {
        // Brands are included so the check below can see assigned brands; a category that has any
        // brand is not removed.
        var cat = await _db.Categories.Include(c => c.Brands).FirstOrDefaultAsync(c => c.CategoryID == id);
        if (cat is null) return NotFound();
        if (cat.Brands.Any())
        {
            TempData["ErrorMessage"] = "Cannot delete — category has brands assigned.";
            return RedirectToAction(nameof(Categories));
        }
        _db.Categories.Remove(cat);
        await _db.SaveChangesAsync();
        TempData["SuccessMessage"] = "Category deleted.";
        return RedirectToAction(nameof(Categories));
    }

    /// <summary>
    /// Shared by the category forms. It rebuilds the liquor group dropdown in DisplayOrder order
    /// and preselects selectedId when one is given.
    /// </summary>
    private async Task LoadLiquorGroups(int? selectedId = null)
    {
        ViewBag.LiquorGroups = new SelectList(
            await _db.LiquorGroups.OrderBy(g => g.DisplayOrder).ToListAsync(),
            "LiquorGroupID", "GroupName", selectedId);
    }

    // ── Item Reorder ──────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> ReorderItems(int? outletId)
    {
        ViewData["Title"] = "Reorder Items";
        ViewData["ActiveNav"] = "ReorderItems";

        // The outlet picker lists active outlets only, narrowed to the caller's group for group
        // admins.
        var outletsQuery = _db.Outlets.Where(o => o.IsActive).AsQueryable();
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            if (caller?.GroupID is int gid)
                outletsQuery = outletsQuery.Where(o => o.GroupID == gid);
        }
        ViewBag.Outlets = new SelectList(await outletsQuery.OrderBy(o => o.OutletName).ToListAsync(), "OutletID", "OutletName", outletId);
        ViewBag.SelectedOutletId = outletId;

        // When no outlet is chosen, the view gets an empty list and shows only the picker.
        if (outletId is null)
            return View(new List<OutletItemMaster>());

        // Verify caller owns this outlet
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            var outlet = await _db.Outlets.FindAsync(outletId);
            // An outletId outside the caller's group is refused. A missing outlet gives a null
            // GroupID, which differs from that of a caller who has a group.
            if (caller?.GroupID != outlet?.GroupID) return Forbid();
        }

        // Items come with their item and brand, in stored ItemPosition order, which is the order
        // MoveItem changes.
        var items = await _db.OutletItems
            .Include(oi => oi.Item).ThenInclude(i => i.Brand)
            .Where(oi => oi.OutletID == outletId)
            .OrderBy(oi => oi.ItemPosition)
            .ToListAsync();

        return View(items);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> MoveItem(int outletId, int itemId, string direction)
    {
        // The same group check as in ReorderItems runs before any row is read.
        if (User.IsInRole("GroupSuperAdmin"))
        {
            var caller = await _users.GetUserAsync(User);
            var ownerOutlet = await _db.Outlets.FindAsync(outletId);
            if (caller?.GroupID != ownerOutlet?.GroupID)
                return Forbid();
        }

        var outletItems = await _db.OutletItems
            .Where(o => o.OutletID == outletId)
            .OrderBy(o => o.ItemPosition)
            .ToListAsync();

        // Positions are found by sorted order rather than by ItemPosition value, and the rows are
        // numbered 1..n in that order before the swap, so gaps or duplicates in the stored numbers
        // do not matter. The neighbour is always the next or previous row in that order.
        for (var i = 0; i < outletItems.Count; i++) { outletItems[i].ItemPosition = i + 1; outletItems[i].UpdatedAtUtc = DateTime.UtcNow; }
        // An item that is not in this outlet causes a redirect with no save, so the renumbering
        // above is not written.
        var idx = outletItems.FindIndex(i => i.ItemID == itemId);
        if (idx < 0) return RedirectToAction(nameof(ReorderItems), new { outletId });

        // Any direction other than up moves the item down.
        var newIdx = direction == "up" ? idx - 1 : idx + 1;
        // Moving the first row up or the last row down is out of range and redirects without
        // saving.
        if (newIdx < 0 || newIdx >= outletItems.Count) return RedirectToAction(nameof(ReorderItems), new { outletId });

        // Swap positions
        var pos = outletItems[idx].ItemPosition;
        // Example: stored positions 3, 3, 7 are renumbered 1, 2, 3. Moving the item at index 2 up
        // swaps it with index 1, so it ends at 2 and its neighbour at 3.
        outletItems[idx].ItemPosition    = outletItems[newIdx].ItemPosition;
        outletItems[newIdx].ItemPosition = pos;
        // One save writes both the renumbering and the swap.
        await _db.SaveChangesAsync();

        return RedirectToAction(nameof(ReorderItems), new { outletId });
    }

    /// <summary>
    /// Returns the Settings view with no model or data.
    /// </summary>
    public IActionResult Settings()
    {
        ViewData["Title"] = "Settings"; ViewData["ActiveNav"] = "Settings";
        return View();
    }
}
