/*
 * Lets an outlet user view and change the central server address kept in the sync state row, but
 * only when the database provider is Sqlite; otherwise both actions return 404. The POST trims and
 * validates the address, adds the row if none exists yet, saves, and redirects back to the GET
 * with a success message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Sync;

namespace Portal.Web.Controllers;

// OutletUser level, offline mode only.
[Authorize(Roles = "OutletUser")]
public class SyncSettingsController : Controller
{
    private readonly AppDbContext _db;
    private readonly IConfiguration _config;

    public SyncSettingsController(AppDbContext db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    /// <summary>
    /// Provider "Sqlite" in any letter case means offline; any other value or a missing key does
    /// not.
    /// </summary>
    private bool IsOfflineMode =>
        string.Equals(_config["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase);

    public async Task<IActionResult> Index()
    {
        if (!IsOfflineMode) return NotFound();    // server/online build has no sync

        ViewData["Title"] = "Sync Settings";
        ViewData["ActiveNav"] = "SyncSettings";

        var state = await _db.SyncStates.FirstOrDefaultAsync();
        return View(new SyncSettingsViewModel { CentralServerUrl = state?.CentralServerUrl ?? string.Empty });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(SyncSettingsViewModel model)
    {
        if (!IsOfflineMode) return NotFound();

        ViewData["Title"] = "Sync Settings";
        ViewData["ActiveNav"] = "SyncSettings";

        var url = model.CentralServerUrl?.Trim().TrimEnd('/');
        // The scheme test rejects absolute addresses such as ftp or file ones that TryCreate
        // accepts.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            ModelState.AddModelError(nameof(model.CentralServerUrl), "Enter a valid http:// or https:// address.");
            return View(model);
        }

        var state = await _db.SyncStates.FirstOrDefaultAsync();
        if (state is null)
        {
            state = new Portal.Domain.Entities.SyncState();
            _db.SyncStates.Add(state);
        }
        state.CentralServerUrl = url;
        await _db.SaveChangesAsync();

        TempData["SuccessMessage"] = "Server address updated — it will be used on the next sync cycle.";
        return RedirectToAction(nameof(Index));
    }
}
