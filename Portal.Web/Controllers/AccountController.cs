/*
 * Signs users in and out with Identity's cookie sign-in and serves the login and access-denied
 * pages, all reachable without signing in. The posted login first looks the account up by name and
 * refuses an inactive one. It then checks the password and sends the user to a local return
 * address or to the dashboard.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Portal.Domain.Entities;
using Portal.Web.Models;

namespace Portal.Web.Controllers;

[AllowAnonymous]
public class AccountController(SignInManager<AppUser> signIn, UserManager<AppUser> users) : Controller
{
    [HttpGet]
    public IActionResult Login(string? returnUrl = null)
    {
        ViewData["Title"] = "Sign in";
        ViewData["ReturnUrl"] = returnUrl;
        return View(new LoginViewModel());
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(LoginViewModel model, string? returnUrl = null)
    {
        ViewData["Title"] = "Sign in";
        ViewData["ReturnUrl"] = returnUrl;
        if (!ModelState.IsValid) return View(model);

        var user = await users.FindByNameAsync(model.UserName);
        // This runs before the password check, so an inactive account gets this message whatever
        // password was typed.
        if (user is not null && !user.IsActive)
        {
            ModelState.AddModelError(string.Empty, "This account is inactive.");
            return View(model);
        }

        // An unknown name becomes an ordinary failure, so it shows the same message as a wrong
        // password; failed attempts never count toward lockout.
        var result = user is null
            ? Microsoft.AspNetCore.Identity.SignInResult.Failed
            : await signIn.PasswordSignInAsync(user, model.Password, model.RememberMe, lockoutOnFailure: false);
        if (!result.Succeeded)
        {
            ModelState.AddModelError(string.Empty, "Invalid user name or password.");
            return View(model);
        }

        // A null, empty or off-site return address falls back to the dashboard.
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction("Index", "Home");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout()
    {
        await signIn.SignOutAsync();
        return RedirectToAction(nameof(Login));
    }

    [HttpGet]
    public IActionResult AccessDenied()
    {
        ViewData["Title"] = "Access denied";
        return View();
    }
}
