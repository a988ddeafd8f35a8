/*
 * Runs the web portal in memory through PortalFactory. The tests check sign-in, refusal of wrong
 * passwords and inactive accounts, the anonymous redirect and role-scoped dashboard figures. They
 * also check that an offline install starts on SQLite. Each class shares one factory, so rows
 * seeded in one test remain for the next, and every test seeds under its own names.
 */
using System.Net;

namespace Portal.Web.Tests;

public class AccountAndStartTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public AccountAndStartTests(PortalFactory factory) => _factory = factory;

    [Fact]
    public async Task Central_start_seeds_the_admin_who_signs_in_and_sees_the_dashboard()
    {
        var client = await _factory.SignInAdminAsync();
        // The root path routes to Home/Index, the dashboard.
        var page = await client.GetStringAsync("/");
        Assert.Contains("<h1>Dashboard</h1>", page);
    }

    [Fact]
    public async Task Wrong_password_shows_the_form_again_with_an_error()
    {
        var response = await _factory.NewClient().PostFormAsync("/Account/Login", new() { ["UserName"] = "admin", ["Password"] = "wrong" });
        // A failed sign-in re-renders the form with status 200 instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid user name or password.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Inactive_user_is_refused()
    {
        await _factory.WithDbAsync(async (db, users) =>
        {
            // Creates a group admin with group ID 0, switched off before signing in with the
            // correct password.
            var user = await PortalFactory.CreateUserAsync(users, "sleeper", "GroupSuperAdmin", 0);
            user.IsActive = false;
            return await users.UpdateAsync(user);
        });
        var response = await _factory.NewClient().PostFormAsync("/Account/Login", new() { ["UserName"] = "sleeper", ["Password"] = PortalFactory.Password });
        Assert.Contains("This account is inactive.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Anonymous_request_is_sent_to_the_login_page()
    {
        var response = await _factory.NewClient().GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // StartsWith allows for the return address the cookie handler appends as a query string.
        Assert.StartsWith("/Account/Login", response.Headers.Location!.PathAndQuery);
    }

    [Fact]
    public async Task Dashboard_counts_what_each_role_may_see()
    {
        // Two outlets in separate groups sell 300 and 50 today. The platform admin sees 350, while
        // the admin of the first group sees 300, one outlet and one group.
        var a = await _factory.SeedOutletAsync("DashA");
        var b = await _factory.SeedOutletAsync("DashB");
        await _factory.WithDbAsync(async (db, users) =>
        {
            db.DailySheets.Add(new Domain.Entities.DailySheet { GroupID = a.Group.GroupID, OutletID = a.Outlet.OutletID, ItemID = a.Item.ItemID, EntryDate = DateTime.Today, RetailSaleAmount = 300 });
            db.DailySheets.Add(new Domain.Entities.DailySheet { GroupID = b.Group.GroupID, OutletID = b.Outlet.OutletID, ItemID = b.Item.ItemID, EntryDate = DateTime.Today, RetailSaleAmount = 50 });
            await db.SaveChangesAsync();
            return await PortalFactory.CreateUserAsync(users, "dashadmin", "GroupSuperAdmin", a.Group.GroupID);
        });

        var platform = await (await _factory.SignInAdminAsync()).GetStringAsync("/");
        var group = await (await _factory.SignInAsync("dashadmin")).GetStringAsync("/");

        Assert.Contains("<tr><th>Today's retail sales</th><td>350.00</td></tr>", platform);
        Assert.Contains("<tr><th>Today's retail sales</th><td>300.00</td></tr>", group);
        Assert.Contains("<tr><th>Outlets</th><td>1</td></tr>", group);
        Assert.Contains("<tr><th>Groups</th><td>1</td></tr>", group);
    }
}

public class OfflineStartTests : IClassFixture<OfflineStartTests.OfflineFactory>
{
    public class OfflineFactory : PortalFactory
    {
        /// <summary>
        /// Offline is set in the constructor, before the host is built, so this class gets its own
        /// offline-configured server.
        /// </summary>
        public OfflineFactory() { Offline = true; }
    }

    private readonly OfflineFactory _factory;

    public OfflineStartTests(OfflineFactory factory) => _factory = factory;

    [Fact]
    public async Task Offline_install_starts_on_sqlite_and_shows_its_login_page()
    {
        var page = await _factory.NewClient().GetStringAsync("/Account/Login");
        // The antiforgery field shows that the login form was rendered.
        Assert.Contains("__RequestVerificationToken", page);
        var provisioned = await _factory.NewClient().GetStringAsync("/api/sync/provisioned");
        // A fresh offline install reports that it is not yet provisioned.
        Assert.Contains("\"provisioned\":false", provisioned);
    }
}
