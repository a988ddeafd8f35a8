/*
 * Hosts the whole program in memory over a new database for each factory instance, PostgreSQL by
 * default or a SQLite file when Offline is set. Tests reach the app's own DbContext and
 * UserManager through WithDbAsync, seed an outlet with its user through SeedOutletAsync, and get
 * cookie-keeping clients that sign in through the real login form. Disposing the factory drops
 * that database. FormExtensions fetches a page's antiforgery token so form posts pass validation.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;

namespace Portal.Web.Tests;

/// <summary>
/// Starts the program on its own new database: PostgreSQL (central) by default, or a SQLite file
/// (offline install). The seeded platform admin is "admin".
/// </summary>
public class PortalFactory : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Admin#12345";
    public const string Password = "Pass#12345";

    /// <summary>
    /// A new GUID per instance gives every fixture its own database name, and the SQLite file name
    /// is built from the same name.
    /// </summary>
    private readonly string _database = "portal_test_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Must be set before the host starts, because ConfigureWebHost reads it once to pick the
    /// provider and connection string.
    /// </summary>
    public bool Offline { get; init; }

    public string ConnectionString => Offline
        ? $"Data Source={Path.Combine(Path.GetTempPath(), _database + ".db")}"
        : $"Host=127.0.0.1;Port=5432;Database={_database};Username=portal;Password=portal";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Database:Provider", Offline ? "Sqlite" : "PostgreSQL");
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
        builder.UseSetting("Seed:AdminUserName", "admin");
        builder.UseSetting("Seed:AdminPassword", AdminPassword);
    }

    /// <summary>Runs work against the program's own database and services.</summary>
    public async Task<T> WithDbAsync<T>(Func<AppDbContext, UserManager<AppUser>, Task<T>> work)
    {
        // The scope lives until work has completed, so the DbContext and UserManager must not be
        // kept after the call returns.
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>(),
            scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>());
    }

    /// <summary>A group with one outlet, a brand with one 750 ml item set for the outlet, and an outlet user.</summary>
    public Task<(GroupMaster Group, OutletMaster Outlet, ItemMaster Item, AppUser User)> SeedOutletAsync(string name) =>
        WithDbAsync(async (db, users) =>
        {
            var group = new GroupMaster { GroupName = name + " Group" };
            var outlet = new OutletMaster { Group = group, OutletName = name + " Outlet" };
            var item = new ItemMaster { Brand = new BrandMaster { BrandName = name + " Brand" }, BottleMl = 750, InvoiceRate = 100, AROED = 5 };
            // The brand, group and outlet are saved through their navigation properties. This
            // first save assigns the IDs that the assignment and retail rate rows below need.
            db.AddRange(outlet, item);
            await db.SaveChangesAsync();
            db.OutletItems.Add(new OutletItemMaster { GroupID = group.GroupID, OutletID = outlet.OutletID, ItemID = item.ItemID, ItemPosition = 1 });
            db.RetailRates.Add(new RetailRateMaster { GroupID = group.GroupID, OutletID = outlet.OutletID, ItemID = item.ItemID, RetailRate = 150, OpeningStock = 10 });
            await db.SaveChangesAsync();
            // The user name is the lower-cased name plus "user", the name that the tests sign in
            // with.
            var user = await CreateUserAsync(users, name.ToLowerInvariant() + "user", "OutletUser", group.GroupID, outlet.OutletID);
            return (group, outlet, item, user);
        });

    public static async Task<AppUser> CreateUserAsync(UserManager<AppUser> users, string name, string role, int groupId, int? outletId = null)
    {
        var user = new AppUser { UserName = name, DisplayName = name, UserType = role, GroupID = groupId, OutletID = outletId };
        var result = await users.CreateAsync(user, Password);
        // Only the first Identity error is reported, and a failed create never reaches role
        // assignment.
        if (!result.Succeeded) throw new InvalidOperationException(result.Errors.First().Description);
        await users.AddToRoleAsync(user, role);
        return user;
    }

    /// <summary>A client that keeps cookies and does not follow redirects.</summary>
    public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>A client signed in as the seeded platform admin.</summary>
    public Task<HttpClient> SignInAdminAsync() => SignInAsync("admin", AdminPassword);

    /// <summary>A client signed in through the login form.</summary>
    public async Task<HttpClient> SignInAsync(string userName, string password = Password)
    {
        // Redirects are not followed, so the login's 302 stays visible and shows that sign-in
        // worked.
        var client = NewClient();
        var response = await client.PostFormAsync("/Account/Login", new() { ["UserName"] = userName, ["Password"] = password });
        if (response.StatusCode != HttpStatusCode.Redirect) throw new InvalidOperationException("Sign-in failed for " + userName);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Services is not null)
        {
            // Drops this instance's database. If the services are already disposed, the
            // ObjectDisposedException is ignored so base disposal still runs.
            try { WithDbAsync((db, _) => db.Database.EnsureDeletedAsync()).GetAwaiter().GetResult(); } catch (ObjectDisposedException) { }
        }
        base.Dispose(disposing);
    }
}

public static class FormExtensions
{
    /// <summary>GETs the page, then posts the fields with the page's antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(this HttpClient client, string url, Dictionary<string, string> fields, string? formPage = null)
    {
        // formPage lets the token come from a different page than the one posted to.
        var page = await client.GetStringAsync(formPage ?? url);
        // The pattern needs name, type and value in that order. If it does not match, an empty
        // token is posted.
        var token = Regex.Match(page, @"name=""__RequestVerificationToken"" type=""hidden"" value=""([^""]+)""").Groups[1].Value;
        // Adds the token to the caller's own dictionary, so that dictionary is changed by the
        // call.
        fields["__RequestVerificationToken"] = token;
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }
}
