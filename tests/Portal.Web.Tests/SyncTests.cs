/*
 * Integration tests for the sync API, run against a central install, an offline install, and a
 * pair where a Kestrel-hosted central serves a real offline install. On central, an outlet user's
 * cookie registers a device, and the returned GUID goes in an X-Device-Token header for
 * pull-master and push-entries; SeedWithTokenAsync and TokenClient give each test that pair. Pulls
 * pass a since time taken from an earlier response's ServerTimeUtc to check incremental change,
 * and pushes check per-row validation and that the latest UpdatedAtUtc wins. xUnit shares one
 * fixture instance across a class's tests, so each test seeds under its own name prefix.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Web.Models.Sync;

namespace Portal.Web.Tests;

/// <summary>
/// Runs on an online (central) install, where devices are registered and served; provisioning and
/// sync settings must be absent here.
/// </summary>
public class SyncCentralTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public SyncCentralTests(PortalFactory factory) => _factory = factory;

    /// <summary>
    /// Seeds an outlet under the given name, signs its user in by cookie and registers a device
    /// with that cookie. It returns the outlet, its one seeded item, the cookie client and the
    /// device token. The OK assertion makes a failed registration stop the test here rather than at
    /// a later, less clear step.
    /// </summary>
    private async Task<(OutletMaster Outlet, ItemMaster Item, HttpClient Cookie, Guid Token)> SeedWithTokenAsync(string name)
    {
        var seed = await _factory.SeedOutletAsync(name);
        var cookie = await _factory.SignInAsync(seed.User.UserName!);
        var response = await cookie.PostAsync("/api/sync/register-device", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The response body is JSON with a camelCase deviceToken property holding the GUID.
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("deviceToken").GetGuid();
        return (seed.Outlet, seed.Item, cookie, token);
    }

    /// <summary>
    /// A fresh client carries no cookie, so the header is its only credential; each call gives a
    /// new client.
    /// </summary>
    private HttpClient TokenClient(Guid token)
    {
        var client = _factory.NewClient();
        client.DefaultRequestHeaders.Add("X-Device-Token", token.ToString());
        return client;
    }

    /// <summary>
    /// The round-trip "o" format keeps full precision and the DateTime kind; escaping keeps
    /// characters such as ':' or a '+' offset from being misread in the query string.
    /// </summary>
    private static string SinceUrl(DateTime t) => "/api/sync/pull-master?since=" + Uri.EscapeDataString(t.ToString("o"));

    [Fact]
    public async Task Register_device_gives_a_token_that_pulls_the_outlets_master_data_and_users()
    {
        var (outlet, item, _, token) = await SeedWithTokenAsync("Reg");

        // With no since parameter the pull returns the outlet's full master data.
        var pull = await TokenClient(token).GetFromJsonAsync<PullMasterResponse>("/api/sync/pull-master");

        Assert.Equal(outlet.OutletID, pull!.OutletID);
        Assert.Equal(item.ItemID, Assert.Single(pull.Items).ItemID);
        // Seeding names the brand "<name> Brand" and the user "<lowercase name>user", which is
        // what these expected values follow.
        Assert.Equal("Reg Brand", Assert.Single(pull.Brands).BrandName);
        Assert.Equal("reguser", Assert.Single(pull.Users).UserName);
        // An anonymous caller gets 403 here rather than 401, unlike the pull and push endpoints
        // below.
        var anonymous = await _factory.NewClient().PostAsync("/api/sync/register-device", null);
        Assert.Equal(HttpStatusCode.Forbidden, anonymous.StatusCode);
        // A GroupSuperAdmin bound to this very outlet is still refused, so only the OutletUser
        // role may register a device.
        await _factory.WithDbAsync((_, users) => PortalFactory.CreateUserAsync(users, "regadmin", "GroupSuperAdmin", outlet.GroupID, outlet.OutletID));
        var notOutletUser = await (await _factory.SignInAsync("regadmin")).PostAsync("/api/sync/register-device", null);
        Assert.Equal(HttpStatusCode.Forbidden, notOutletUser.StatusCode);
    }

    [Theory]
    [InlineData("token", HttpStatusCode.OK)]
    [InlineData("cookie", HttpStatusCode.OK)]
    [InlineData("none", HttpStatusCode.Unauthorized)]
    [InlineData("unknown", HttpStatusCode.Unauthorized)]
    [InlineData("revoked", HttpStatusCode.Unauthorized)]
    [InlineData("admin", HttpStatusCode.Unauthorized)]
    public async Task Pull_and_push_answer_a_device_token_or_an_outlet_users_cookie_only(string caller, HttpStatusCode expected)
    {
        var (_, _, cookie, token) = await SeedWithTokenAsync("Acc" + caller);
        if (caller == "revoked")
            await _factory.WithDbAsync(async (db, _) => await db.DeviceTokens.Where(t => t.Id == token).ExecuteUpdateAsync(s => s.SetProperty(t => t.IsRevoked, true)));
        var client = caller switch
        {
            "token" or "revoked" => TokenClient(token),
            "unknown" => TokenClient(Guid.NewGuid()),
            "cookie" => cookie,
            "admin" => await _factory.SignInAdminAsync(),
            _ => _factory.NewClient(),
        };

        Assert.Equal(expected, (await client.GetAsync("/api/sync/pull-master")).StatusCode);
        // An empty push request is enough, since only the access check is being tested.
        Assert.Equal(expected, (await client.PostAsJsonAsync("/api/sync/push-entries", new PushEntriesRequest())).StatusCode);
    }

    [Fact]
    public async Task Push_rejects_an_item_not_assigned_to_the_outlet_a_bad_direction_and_another_groups_outlet()
    {
        // The second outlet supplies an item that is not set for the first outlet and an outlet ID
        // the first outlet's group does not own.
        var (outlet, item, _, token) = await SeedWithTokenAsync("Rej");
        var other = await _factory.SeedOutletAsync("RejOther");
        // One bad purchase and three transfers: an unknown direction, a valid Out, and an Out to
        // the other outlet.
        var request = new PushEntriesRequest
        {
            Purchases = { new() { SyncId = Guid.NewGuid(), ItemID = other.Item.ItemID, PurchaseDate = DateTime.Today, BottlesQty = 1 } },
            StockTransfers =
            {
                new() { SyncId = Guid.NewGuid(), ItemID = item.ItemID, TransferDate = DateTime.Today, Direction = "Sideways", Qty = 1 },
                new() { SyncId = Guid.NewGuid(), ItemID = item.ItemID, TransferDate = DateTime.Today, Direction = "Out", Qty = 2 },
                new() { SyncId = Guid.NewGuid(), ItemID = item.ItemID, TransferDate = DateTime.Today, Direction = "Out", Qty = 3, RelatedOutletID = other.Outlet.OutletID },
            },
        };

        var result = await (await TokenClient(token).PostAsJsonAsync("/api/sync/push-entries", request)).Content.ReadFromJsonAsync<PushEntriesResponse>();

        Assert.Equal("Item not assigned to this outlet.", Assert.Single(result!.Purchases).Error);
        // Results come back per row in request order, with a null Error for a row that was
        // accepted.
        Assert.Equal(new[] { "Invalid direction.", null, "Other outlet not in this group." }, result.StockTransfers.Select(r => r.Error));
        var stored = await _factory.WithDbAsync((db, _) => db.StockTransfers.Where(s => s.OutletID == outlet.OutletID).Select(s => s.Direction).ToListAsync());
        // Only the valid Out transfer is stored, so a rejected row does not stop the rest of the
        // batch.
        Assert.Equal("Out", Assert.Single(stored));
    }

    [Fact]
    public async Task Push_keeps_the_row_with_the_latest_UpdatedAtUtc()
    {
        var (_, item, _, token) = await SeedWithTokenAsync("Lww");
        var client = TokenClient(token);
        var syncId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        // All three kinds of entry share one SyncId, so each table updates its own row for that
        // SyncId instead of adding another.
        async Task PushAsync(decimal sold, DateTime updated) =>
            (await client.PostAsJsonAsync("/api/sync/push-entries", new PushEntriesRequest
            {
                DailySheets = { new() { SyncId = syncId, ItemID = item.ItemID, EntryDate = DateTime.Today, RetailSaleQty = sold, UpdatedAtUtc = updated } },
                Purchases = { new() { SyncId = syncId, ItemID = item.ItemID, PurchaseDate = DateTime.Today, BoxQty = sold, UpdatedAtUtc = updated } },
                StockTransfers = { new() { SyncId = syncId, ItemID = item.ItemID, TransferDate = DateTime.Today, Direction = "In", Qty = sold, UpdatedAtUtc = updated } },
            })).EnsureSuccessStatusCode();
        // SingleAsync also proves that repeated pushes never create a second row for the SyncId.
        Task<decimal[]> StoredAsync() => _factory.WithDbAsync(async (db, _) => new[]
        {
            await db.DailySheets.Where(d => d.SyncId == syncId).Select(d => d.RetailSaleQty).SingleAsync(),
            await db.Purchases.Where(p => p.SyncId == syncId).Select(p => p.BoxQty).SingleAsync(),
            await db.StockTransfers.Where(t => t.SyncId == syncId).Select(t => t.Qty).SingleAsync(),
        });

        await PushAsync(3, now);
        // Trace: 3 at now is stored; 5 stamped a minute earlier is older and ignored, so 3 stays;
        // 7 stamped a minute later is newer and replaces it.
        await PushAsync(5, now.AddMinutes(-1));
        Assert.Equal(new decimal[] { 3, 3, 3 }, await StoredAsync());
        await PushAsync(7, now.AddMinutes(1));
        Assert.Equal(new decimal[] { 7, 7, 7 }, await StoredAsync());
    }

    [Fact]
    public async Task Pull_since_returns_only_what_changed_including_items_newly_set_for_the_outlet()
    {
        var (outlet, _, _, token) = await SeedWithTokenAsync("Since");
        var client = TokenClient(token);
        // The item and its new brand exist at central but are not yet set for the outlet.
        var late = new ItemMaster { Brand = new BrandMaster { BrandName = "Since Late" }, BottleMl = 180 };
        await _factory.WithDbAsync((db, _) => { db.Items.Add(late); return db.SaveChangesAsync(); });
        // The first full pull has only the seeded item (see below), so an unassigned item is not
        // sent.
        var first = await client.GetFromJsonAsync<PullMasterResponse>("/api/sync/pull-master");

        // Nothing has changed since the first pull's server time, so items and outlet items come
        // back empty.
        var unchanged = await client.GetFromJsonAsync<PullMasterResponse>(SinceUrl(first!.ServerTimeUtc));
        await _factory.WithDbAsync((db, _) =>
        {
            // The item was created before the since time; only its assignment to the outlet is
            // new, and that alone makes the item, its brand and the OutletItem row come back.
            db.OutletItems.Add(new OutletItemMaster { GroupID = outlet.GroupID, OutletID = outlet.OutletID, ItemID = late.ItemID });
            return db.SaveChangesAsync();
        });
        var after = await client.GetFromJsonAsync<PullMasterResponse>(SinceUrl(first.ServerTimeUtc));

        Assert.Single(first.Items);
        Assert.Empty(unchanged!.Items);
        Assert.Empty(unchanged.OutletItems);
        Assert.Equal(late.ItemID, Assert.Single(after!.Items).ItemID);
        Assert.Equal("Since Late", Assert.Single(after.Brands).BrandName);
        Assert.Equal(late.ItemID, Assert.Single(after.OutletItems).ItemID);
    }

    [Fact]
    public async Task Pull_since_returns_rates_and_brands_edited_at_central()
    {
        var (outlet, item, _, token) = await SeedWithTokenAsync("Edit");
        var client = TokenClient(token);
        var first = await client.GetFromJsonAsync<PullMasterResponse>("/api/sync/pull-master");
        var admin = await _factory.SignInAdminAsync();

        // Sets the seeded item for the outlet through the admin form, with a retail rate of 160.
        await admin.PostFormAsync("/MasterSetup/SetItemsForOutlet", new()
        {
            ["GroupID"] = outlet.GroupID.ToString(), ["OutletID"] = outlet.OutletID.ToString(), ["BrandID"] = item.BrandID.ToString(),
            ["Items[0].IsSelected"] = "true", ["Items[0].ItemID"] = item.ItemID.ToString(), ["Items[0].RetailRate"] = "160", ["Items[0].OpeningStock"] = "10"
        });
        await admin.PostFormAsync("/SystemMgmt/EditBrand", new() { ["brandId"] = item.BrandID.ToString(), ["brandName"] = "Edit Renamed" }, $"/SystemMgmt/EditBrand/{item.BrandID}");
        var after = await client.GetFromJsonAsync<PullMasterResponse>(SinceUrl(first!.ServerTimeUtc));

        // Only the edited rate and the renamed brand come back in the incremental pull.
        Assert.Equal(160, Assert.Single(after!.RetailRates).RetailRate);
        Assert.Equal("Edit Renamed", Assert.Single(after.Brands).BrandName);
    }

    [Fact]
    public async Task Central_has_no_provisioning_no_sync_settings_and_reports_only_the_status_flag()
    {
        var (_, _, cookie, _) = await SeedWithTokenAsync("Cen");

        // Every offline-only endpoint and page answers 404 on central.
        Assert.Equal(HttpStatusCode.NotFound, (await cookie.GetAsync("/api/sync/provisioned")).StatusCode);
        var provision = await cookie.PostAsJsonAsync("/api/sync/provision", new ProvisionRequest { CentralServerUrl = "http://127.0.0.1:1", UserName = "cenuser", Password = "x" });
        Assert.Equal(HttpStatusCode.NotFound, provision.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await cookie.GetAsync("/SyncSettings")).StatusCode);
        Assert.DoesNotContain("/SyncSettings", await cookie.GetStringAsync("/"));
        // On central the status endpoint returns exactly this JSON, with no sync counters or
        // times.
        Assert.Equal("{\"isOfflineMode\":false}", await cookie.GetStringAsync("/api/sync-status"));
    }
}

/// <summary>
/// Runs on an offline install, where sync settings and provisioning exist; OfflineFactory is used
/// through its PortalFactory base.
/// </summary>
public class SyncOfflineTests : IClassFixture<OfflineStartTests.OfflineFactory>
{
    private readonly PortalFactory _factory;

    public SyncOfflineTests(OfflineStartTests.OfflineFactory factory) => _factory = factory;

    [Theory]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("https://central.example/portal/", true)]
    [InlineData("ftp://central.example", false)]
    [InlineData("central.example", false)]
    public async Task Sync_settings_saves_only_an_http_or_https_address(string address, bool saved)
    {
        // The user name comes from the address's hash, so each theory row signs in its own user.
        var name = "set" + Math.Abs(address.GetHashCode());
        await _factory.WithDbAsync((_, users) => PortalFactory.CreateUserAsync(users, name, "OutletUser", 1, 1));
        var client = await _factory.SignInAsync(name);
        // The offline layout links to the settings page, unlike central, whose home page lacks the
        // link.
        Assert.Contains("href=\"/SyncSettings\"", await client.GetStringAsync("/SyncSettings"));

        var response = await client.PostFormAsync("/SyncSettings", new() { ["CentralServerUrl"] = address });

        // A valid address is saved and redirects to the settings page; an invalid one re-renders
        // the form with status 200 and an error.
        Assert.Equal(saved ? HttpStatusCode.Redirect : HttpStatusCode.OK, response.StatusCode);
        if (saved)
            Assert.Contains($"value=\"{address.TrimEnd('/')}\"", await client.GetStringAsync("/SyncSettings"));
        else
            Assert.Contains("Enter a valid http:// or https:// address.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Provision_against_an_unreachable_address_gives_its_error()
    {
        // Provisioning needs no sign-in, since the offline install has no users until it has
        // pulled them.
        var response = await _factory.NewClient().PostAsJsonAsync("/api/sync/provision",
            new ProvisionRequest { CentralServerUrl = "http://127.0.0.1:1", UserName = "someone", Password = "x" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Could not reach central server", await response.Content.ReadAsStringAsync());
    }
}

/// <summary>Central on a loopback Kestrel port and an offline install syncing with it.</summary>
public class SyncEndToEndTests
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, so the offline install reaches central
    /// over real HTTP.
    /// </summary>
    private class CentralFactory : PortalFactory
    {
        public CentralFactory() => UseKestrel(0);
    }

    private class OutletFactory : PortalFactory
    {
        public OutletFactory() { Offline = true; }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // A one-second interval makes the background sync cycle run often enough for the waits
            // below.
            builder.UseSetting("Sync:IntervalSeconds", "1");
        }
    }

    /// <summary>
    /// Polls up to 60 times at 500 ms (about 30 seconds), then checks once more so a timeout fails
    /// with a message naming what was awaited.
    /// </summary>
    private static async Task WaitForAsync(Func<Task<bool>> condition, string what)
    {
        for (var i = 0; i < 60 && !await condition(); i++) await Task.Delay(500);
        Assert.True(await condition(), "Timed out waiting for " + what);
    }

    [Fact]
    public async Task Offline_install_provisions_then_pushes_its_entries_and_pulls_users_and_master_data()
    {
        using var central = new CentralFactory();
        // The server must be started before BaseAddress is read, so that the address holds the
        // port Kestrel was given.
        central.StartServer();
        var centralUrl = central.ClientOptions.BaseAddress.ToString().TrimEnd('/');
        using var outlet = new OutletFactory();
        var seed = await central.SeedOutletAsync("Far");
        var anonymous = outlet.NewClient();
        ProvisionRequest Provision(string password) => new() { CentralServerUrl = centralUrl, UserName = "faruser", Password = password };

        var wrong = await anonymous.PostAsJsonAsync("/api/sync/provision", Provision("wrong"));
        Assert.Contains("Login failed", await wrong.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsJsonAsync("/api/sync/provision", Provision(PortalFactory.Password))).StatusCode);
        // A second provision with good credentials gets 409, so an install can be provisioned only
        // once.
        Assert.Equal(HttpStatusCode.Conflict, (await anonymous.PostAsJsonAsync("/api/sync/provision", Provision(PortalFactory.Password))).StatusCode);
        Assert.Contains("\"provisioned\":true", await anonymous.GetStringAsync("/api/sync/provisioned"));

        // The user made at central signs in offline once a cycle has pulled it.
        HttpClient? user = null;
        await WaitForAsync(async () =>
        {
            // SignInAsync throws InvalidOperationException until the user exists offline, which
            // the loop treats as not yet pulled.
            try { user = await outlet.SignInAsync("faruser"); return true; }
            catch (InvalidOperationException) { return false; }
        }, "the outlet user to be pulled");

        // Entries made offline, stored as the outlet screens store them (not yet synced).
        var (g, o, i) = (seed.Group.GroupID, seed.Outlet.OutletID, seed.Item.ItemID);
        var sheet = new DailySheet { GroupID = g, OutletID = o, ItemID = i, EntryDate = DateTime.Today, RetailSaleQty = 2 };
        var purchase = new Purchase { GroupID = g, OutletID = o, ItemID = i, PurchaseDate = DateTime.Today, BoxQty = 1 };
        var cash = new CashEntry { GroupID = g, OutletID = o, EntryDate = DateTime.Today, ClosingCash = 800 };
        var transfer = new StockTransfer { GroupID = g, OutletID = o, ItemID = i, TransferDate = DateTime.Today, Direction = "In", Qty = 3 };
        // Saved straight into the offline database, the entries count as unsynced until a cycle
        // pushes them.
        await outlet.WithDbAsync((db, _) => { db.AddRange(sheet, purchase, cash, transfer); return db.SaveChangesAsync(); });
        async Task<JsonElement> StatusAsync() => await user!.GetFromJsonAsync<JsonElement>("/api/sync-status");
        // The unsynced count reaching zero is the signal that every entry was pushed.
        await WaitForAsync(async () => (await StatusAsync()).GetProperty("unsynced").GetInt32() == 0, "the entries to be pushed");
        Assert.True(await central.WithDbAsync(async (db, _) =>
            await db.DailySheets.AnyAsync(d => d.SyncId == sheet.SyncId && d.RetailSaleQty == 2) && await db.Purchases.AnyAsync(p => p.SyncId == purchase.SyncId)
            && await db.CashEntries.AnyAsync(c => c.SyncId == cash.SyncId) && await db.StockTransfers.AnyAsync(s => s.SyncId == transfer.SyncId)));
        var status = await StatusAsync();
        Assert.Equal(JsonValueKind.String, status.GetProperty("lastPushUtc").ValueKind);

        // A brand created at central, pulled over once, then its item set for the outlet.
        var item = new ItemMaster { Brand = new BrandMaster { BrandName = "Far New" }, BottleMl = 375 };
        await central.WithDbAsync((db, _) => { db.Items.Add(item); return db.SaveChangesAsync(); });
        // Waiting for a later pull ensures the new item and brand reach the outlet before the item
        // is set for it. The assignment must then be picked up on its own, as in the
        // incremental-pull test above.
        var pulledAt = status.GetProperty("lastPullUtc").GetDateTime();
        await WaitForAsync(async () => (await StatusAsync()).GetProperty("lastPullUtc").GetDateTime() > pulledAt, "another pull");
        await central.WithDbAsync((db, _) =>
        {
            db.OutletItems.Add(new OutletItemMaster { GroupID = g, OutletID = o, ItemID = item.ItemID, ItemPosition = 2 });
            db.RetailRates.Add(new RetailRateMaster { GroupID = g, OutletID = o, ItemID = item.ItemID, RetailRate = 90 });
            return db.SaveChangesAsync();
        });
        await WaitForAsync(() => outlet.WithDbAsync((db, _) => db.OutletItems.AnyAsync(oi => oi.ItemID == item.ItemID && oi.Item!.Brand!.BrandName == "Far New")), "the new item at the outlet");
        // The home page counts two items set: the seeded one and the new one.
        Assert.Contains("<tr><th>Items set</th><td>2</td></tr>", await user!.GetStringAsync("/"));

        // An unreachable address shows in LastError; the right one recovers.
        Assert.Equal(HttpStatusCode.Redirect, (await user!.PostFormAsync("/SyncSettings", new() { ["CentralServerUrl"] = "http://127.0.0.1:1" })).StatusCode);
        await WaitForAsync(async () => (await StatusAsync()).GetProperty("lastError").ValueKind == JsonValueKind.String, "the error");
        await user.PostFormAsync("/SyncSettings", new() { ["CentralServerUrl"] = centralUrl });
        // Restoring central's address clears lastError on the next successful cycle.
        await WaitForAsync(async () => (await StatusAsync()).GetProperty("lastError").ValueKind == JsonValueKind.Null, "the recovery");
    }
}
