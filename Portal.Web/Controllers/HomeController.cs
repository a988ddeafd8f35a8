/*
 * Serves the signed-in dashboard and the error page. Index asks the dashboard service for figures
 * narrowed to the caller's group, and to the caller's outlet only when they hold the OutletUser
 * role. Platform admins get the unfiltered figures.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Portal.Application.Interfaces;
using Portal.Domain.Entities;
using Portal.Web.Models;

namespace Portal.Web.Controllers;

[Authorize]
public class HomeController(IDashboardService dashboard, UserManager<AppUser> users) : Controller
{
    /// <summary>
    /// The dashboard: a platform admin sees everything, a group admin the group, an outlet user
    /// the group and outlet.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        ViewData["Title"] = "Dashboard";
        ViewData["ActiveNav"] = "Dashboard";

        var user = await users.GetUserAsync(User);
        // A group admin's OutletID, if set, is ignored, so that admin sees the whole group.
        var stats = User.IsInRole("PlatformSuperAdmin")
            ? await dashboard.GetStatsAsync()
            : await dashboard.GetStatsAsync(user?.GroupID, User.IsInRole("OutletUser") ? user?.OutletID : null);
        return View(stats);
    }

    [AllowAnonymous]
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        // The page is anonymous and never cached, so the exception handler can render it for any
        // request.
        return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
    }
}
