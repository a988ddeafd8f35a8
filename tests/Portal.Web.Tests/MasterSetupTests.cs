/*
 * Drives the master setup forms as signed-in administrators and checks what they store, where they
 * redirect and the activity text the dashboard then shows. The first tests create a group with its
 * admin, an outlet, an outlet user, a brand with sized items, outlet item assignments and a
 * wholesale rate, then call the JSON lookups. The last tests cover duplicate names and keep a
 * group admin to their own group for both reads and writes. All tests share one factory, so each
 * one seeds outlets under its own prefix.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;

namespace Portal.Web.Tests;

public class MasterSetupTests : IClassFixture<PortalFactory>
{
    /// <summary>
    /// These are the bottle sizes posted as the brand form's item rows, largest first; index i
    /// becomes Items[i] in the fields.
    /// </summary>
    private static readonly int[] Sizes = [2000, 1000, 750, 650, 350, 330, 180, 90, 60];
    private readonly PortalFactory _factory;

    public MasterSetupTests(PortalFactory factory) => _factory = factory;

    /// <summary>
    /// Razor encodes apostrophes, so messages such as Username 'admin' are compared after decoding.
    /// </summary>
    private static async Task<string> TextAsync(HttpResponseMessage response) => WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

    /// <summary>
    /// The dashboard lists recent activity, so reading it confirms that each action was logged.
    /// </summary>
    private static async Task<string> DashboardAsync(HttpClient client) => WebUtility.HtmlDecode(await client.GetStringAsync("/"));

    [Fact]
    public async Task Create_super_admin_makes_the_group_and_its_admin()
    {
        var admin = await _factory.SignInAdminAsync();
        var response = await admin.PostFormAsync("/MasterSetup/CreateSuperAdmin", new()
        {
            ["GroupName"] = "Sa Group", ["ContactPerson"] = "Ravi", ["EmailID"] = "ravi@example.com",
            ["WhatsAppNo"] = "9876543210", ["Place"] = "Mysuru", ["UserName"] = "saadmin", ["Password"] = PortalFactory.Password
        });

        // Success redirects to the user list; the new admin can then sign in and finds the new
        // group among the groups they can pick.
        Assert.Equal("/SystemMgmt/Users", response.Headers.Location!.OriginalString);
        var groupAdmin = await _factory.SignInAsync("saadmin");
        Assert.Contains(">Sa Group</option>", await groupAdmin.GetStringAsync("/MasterSetup/CreateOutlet"));
        Assert.Contains("Super Admin 'saadmin' created for Group 'Sa Group'", await DashboardAsync(admin));
    }

    [Fact]
    public async Task Create_super_admin_refused_by_identity_leaves_no_group()
    {
        // Identity rejects the four-character password.
        var response = await (await _factory.SignInAdminAsync()).PostFormAsync("/MasterSetup/CreateSuperAdmin", new()
        {
            ["GroupName"] = "Weak Group", ["UserName"] = "weakadmin", ["Password"] = "weak"
        });

        Assert.Contains("Passwords must be at least 6 characters.", await TextAsync(response));
        // No group row is left behind, so the group is kept only when the admin account is
        // created.
        Assert.False(await _factory.WithDbAsync((db, _) => db.Groups.AnyAsync(g => g.GroupName == "Weak Group")));
    }

    [Fact]
    public async Task Create_outlet_stores_its_details()
    {
        // The seed gives a group, an outlet and an item under the prefix; this test adds a second
        // outlet to that group.
        var seed = await _factory.SeedOutletAsync("Co");
        var admin = await _factory.SignInAdminAsync();
        var response = await admin.PostFormAsync("/MasterSetup/CreateOutlet", new()
        {
            ["GroupID"] = seed.Group.GroupID.ToString(), ["OutletName"] = "Co Second", ["Address"] = "1 MG Road", ["Place"] = "Mysuru",
            ["RegNumber"] = "R-1", ["GSTIN"] = "29ABCDE1234F1Z5", ["PhoneNos"] = "0821-222", ["RetailerCode"] = "RC1", ["KSBCLLoginPassword"] = "k"
        });

        Assert.Equal("/SystemMgmt/Outlets", response.Headers.Location!.OriginalString);
        var outlet = await _factory.WithDbAsync((db, _) => db.Outlets.SingleAsync(o => o.OutletName == "Co Second"));
        // The form's PhoneNos field is stored as the outlet's ContactNos.
        Assert.Equal((seed.Group.GroupID, "29ABCDE1234F1Z5", "0821-222", "RC1"), (outlet.GroupID, outlet.GSTIN, outlet.ContactNos, outlet.RetailerCode));
        Assert.Contains("Outlet 'Co Second' created", await DashboardAsync(admin));
    }

    [Fact]
    public async Task Create_user_makes_an_outlet_user_who_can_sign_in()
    {
        var seed = await _factory.SeedOutletAsync("Cu");
        var admin = await _factory.SignInAdminAsync();
        var response = await admin.PostFormAsync("/MasterSetup/CreateUser", new()
        {
            ["GroupID"] = seed.Group.GroupID.ToString(), ["OutletID"] = seed.Outlet.OutletID.ToString(), ["UserName"] = "cunew", ["Password"] = PortalFactory.Password
        });

        Assert.Equal("/SystemMgmt/Users", response.Headers.Location!.OriginalString);
        // Signing in must succeed for the new account before its stored outlet and role are
        // checked.
        await _factory.SignInAsync("cunew");
        var (outletId, isOutletUser) = await _factory.WithDbAsync(async (db, users) =>
        {
            // The user is read through UserManager, so the role check uses Identity's own tables.
            var user = await users.FindByNameAsync("cunew");
            return (user!.OutletID, await users.IsInRoleAsync(user, "OutletUser"));
        });
        Assert.Equal(seed.Outlet.OutletID, outletId);
        Assert.True(isOutletUser);
        Assert.Contains("User 'cunew' created", await DashboardAsync(admin));
    }

    [Fact]
    public async Task Create_brand_makes_items_of_the_ticked_sizes_only()
    {
        var admin = await _factory.SignInAdminAsync();
        var fields = new Dictionary<string, string> { ["BrandName"] = "Cb Royal", ["CategoryID"] = "" };
        // Nine rows are posted, each with a size; only 750 and 180 are ticked, and the unticked
        // rows carry zeros and empty codes.
        for (var i = 0; i < Sizes.Length; i++)
        {
            var ticked = Sizes[i] is 750 or 180;
            fields[$"Items[{i}].IsSelected"] = ticked ? "true" : "false";
            fields[$"Items[{i}].BottleMl"] = Sizes[i].ToString();
            fields[$"Items[{i}].KSBCLItemCode"] = ticked ? "K" + Sizes[i] : "";
            fields[$"Items[{i}].InvoiceRate"] = ticked ? "100.50" : "0";
            fields[$"Items[{i}].AROED"] = "0";
            fields[$"Items[{i}].MRP"] = ticked ? "200" : "0";
        }

        var response = await admin.PostFormAsync("/MasterSetup/CreateBrand", fields);

        Assert.Equal("/SystemMgmt/Brands", response.Headers.Location!.OriginalString);
        var items = await _factory.WithDbAsync((db, _) => db.Items.Where(i => i.Brand!.BrandName == "Cb Royal").OrderBy(i => i.BottleMl).ToListAsync());
        // Only the ticked sizes exist, read back smallest first, each with its K code, a 100.50
        // invoice rate, a 200 MRP and the brand name as its description.
        Assert.Equal([(180, "K180", 100.50m, 200m, "Cb Royal"), (750, "K750", 100.50m, 200m, "Cb Royal")],
            items.Select(i => (i.BottleMl, i.KSBCLItemCode, i.InvoiceRate, i.MRP, i.BrandDescription)));
        Assert.Contains("Brand 'Cb Royal' created with items", await DashboardAsync(admin));
    }

    [Fact]
    public async Task Set_items_for_outlet_assigns_the_ticked_items_which_the_outlet_user_sees_on_the_daily_sheet()
    {
        var seed = await _factory.SeedOutletAsync("Si");
        // Adds a two-item brand that the outlet does not have yet, saved directly in the database.
        var items = await _factory.WithDbAsync(async (db, _) =>
        {
            var brand = new BrandMaster { BrandName = "Si Gold" };
            var list = new[] { new ItemMaster { Brand = brand, BottleMl = 750 }, new ItemMaster { Brand = brand, BottleMl = 180 } };
            db.Items.AddRange(list);
            await db.SaveChangesAsync();
            return list;
        });
        var admin = await _factory.SignInAdminAsync();
        // The new brand appears in the form's brand list.
        Assert.Contains(">Si Gold</option>", await admin.GetStringAsync("/MasterSetup/SetItemsForOutlet"));

        var response = await admin.PostFormAsync("/MasterSetup/SetItemsForOutlet", new()
        {
            ["GroupID"] = seed.Group.GroupID.ToString(), ["OutletID"] = seed.Outlet.OutletID.ToString(), ["BrandID"] = items[0].BrandID.ToString(),
            ["Items[0].IsSelected"] = "true", ["Items[0].ItemID"] = items[0].ItemID.ToString(), ["Items[0].RetailRate"] = "150", ["Items[0].OpeningStock"] = "12",
            ["Items[1].IsSelected"] = "true", ["Items[1].ItemID"] = items[1].ItemID.ToString(), ["Items[1].RetailRate"] = "40.5", ["Items[1].OpeningStock"] = "24"
        });

        Assert.Equal("/SystemMgmt/ItemSettings", response.Headers.Location!.OriginalString);
        var rates = await _factory.WithDbAsync((db, _) => db.RetailRates.Where(r => r.OutletID == seed.Outlet.OutletID && r.ItemID != seed.Item.ItemID)
            .OrderBy(r => r.ItemID).ToListAsync());
        // The two new items are read by ID, 750 ml then 180 ml: retail rates 150 and 40.5 with
        // opening stocks of 12 and 24.
        Assert.Equal([(150m, 12m), (40.5m, 24m)], rates.Select(r => (r.RetailRate, r.OpeningStock)));
        // The seeded item keeps position 1 and the new items take 2 and 3, in ItemID order.
        Assert.Equal([1, 2, 3], await _factory.WithDbAsync((db, _) => db.OutletItems.Where(o => o.OutletID == seed.Outlet.OutletID)
            .OrderBy(o => o.ItemID).Select(o => o.ItemPosition).ToListAsync()));
        Assert.Contains($"Items set for outlet ID {seed.Outlet.OutletID}", await DashboardAsync(admin));
        // The outlet user seeded as siuser now finds both items, named as brand plus size, on the
        // daily sheet.
        var sheet = await (await _factory.SignInAsync("siuser")).GetStringAsync("/Operations/DailySheet");
        Assert.Contains("Si Gold 750ml", sheet);
        Assert.Contains("Si Gold 180ml", sheet);
    }

    [Fact]
    public async Task Wholesale_rate_is_stored_for_the_outlet_item()
    {
        var seed = await _factory.SeedOutletAsync("Wr");
        var response = await (await _factory.SignInAdminAsync()).PostFormAsync("/MasterSetup/WholesaleRate", new()
        {
            ["GroupID"] = seed.Group.GroupID.ToString(), ["OutletID"] = seed.Outlet.OutletID.ToString(), ["ItemID"] = seed.Item.ItemID.ToString(), ["WholesaleRateValue"] = "140.25"
        });

        Assert.Equal("/SystemMgmt/Outlets", response.Headers.Location!.OriginalString);
        // Exactly one wholesale rate row exists for the outlet, holding 140.25.
        Assert.Equal(140.25m, await _factory.WithDbAsync((db, _) => db.WholesaleRates.Where(w => w.OutletID == seed.Outlet.OutletID).Select(w => w.WholesaleRate).SingleAsync()));
    }

    [Fact]
    public async Task Get_outlets_by_group_lists_the_groups_outlets()
    {
        var seed = await _factory.SeedOutletAsync("Jg");
        var json = await (await _factory.SignInAdminAsync()).GetStringAsync($"/MasterSetup/GetOutletsByGroup?groupId={seed.Group.GroupID}");
        // Property names come out camel-cased, so OutletID appears as outletID.
        Assert.Equal($"[{{\"outletID\":{seed.Outlet.OutletID},\"outletName\":\"Jg Outlet\"}}]", json);
    }

    [Fact]
    public async Task Get_items_by_brand_lists_the_brands_items()
    {
        var seed = await _factory.SeedOutletAsync("Jb");
        var json = await (await _factory.SignInAdminAsync()).GetStringAsync($"/MasterSetup/GetItemsByBrand?brandId={seed.Item.BrandID}");
        // KSBCLItemCode serializes as ksbclItemCode and AROED as aroed; the seeded item is 750 ml
        // at invoice rate 100, with AROED 5 and an empty code.
        Assert.Equal($"[{{\"itemID\":{seed.Item.ItemID},\"bottleMl\":750,\"invoiceRate\":100,\"aroed\":5,\"ksbclItemCode\":\"\"}}]", json);
    }

    [Fact]
    public async Task Get_outlet_items_lists_what_the_outlet_has()
    {
        var seed = await _factory.SeedOutletAsync("Jo");
        var json = await (await _factory.SignInAdminAsync()).GetStringAsync($"/MasterSetup/GetOutletItems?outletId={seed.Outlet.OutletID}");
        // The seeded item has no brand description, so that field serializes as an empty string.
        Assert.Equal($"[{{\"itemID\":{seed.Item.ItemID},\"bottleMl\":750,\"brandDescription\":\"\"}}]", json);
    }

    [Theory]
    [InlineData("CreateSuperAdmin", "GroupName=Dup Group;UserName=admin", "Username is already taken.")]
    [InlineData("CreateUser", "GroupID=1;OutletID=1;UserName=admin", "Username 'admin' is already taken.")]
    [InlineData("CreateBrand", "BrandName=Dup Brand", "A brand with this name already exists.")]
    public async Task Duplicate_name_shows_its_error_on_the_form(string form, string fields, string error)
    {
        await _factory.WithDbAsync(async (db, _) =>
        {
            // The brand is added only once, since every case of the theory shares the factory's
            // database.
            if (!await db.Brands.AnyAsync(b => b.BrandName == "Dup Brand")) db.Brands.Add(new BrandMaster { BrandName = "Dup Brand" });
            return await db.SaveChangesAsync();
        });
        // Splits the compact field list into form fields; for example, GroupName=Dup
        // Group;UserName=admin gives two fields.
        var posted = fields.Split(';').Select(f => f.Split('=')).ToDictionary(f => f[0], f => f[1]);
        // Every form gets a valid password, so the password never supplies the error.
        posted["Password"] = PortalFactory.Password;

        var response = await (await _factory.SignInAdminAsync()).PostFormAsync("/MasterSetup/" + form, posted);

        // The form comes back with status 200 rather than a redirect.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains(error, await TextAsync(response));
    }

    [Fact]
    public async Task Group_admin_sees_only_their_own_group()
    {
        var own = await _factory.SeedOutletAsync("Vo");
        var other = await _factory.SeedOutletAsync("Vx");
        // Creates an admin of the Vo group only.
        await _factory.WithDbAsync((_, users) => PortalFactory.CreateUserAsync(users, "voadmin", "GroupSuperAdmin", own.Group.GroupID));
        var client = await _factory.SignInAsync("voadmin");

        var page = await client.GetStringAsync("/MasterSetup/CreateUser");
        Assert.Contains(">Vo Group</option>", page);
        Assert.DoesNotContain("Vx Group", page);
        // Lookups for another group's IDs answer with an empty list rather than an error.
        Assert.Equal("[]", await client.GetStringAsync($"/MasterSetup/GetOutletsByGroup?groupId={other.Group.GroupID}"));
        Assert.Equal("[]", await client.GetStringAsync($"/MasterSetup/GetOutletItems?outletId={other.Outlet.OutletID}"));
    }

    [Theory]
    [InlineData("CreateOutlet", "Select a group you manage.")]
    [InlineData("CreateUser", "Select a group and outlet you manage.")]
    [InlineData("SetItemsForOutlet", "Select a group and outlet you manage.")]
    [InlineData("WholesaleRate", "Select a group and outlet you manage.")]
    public async Task Group_admin_cannot_write_to_another_groups_outlet(string form, string error)
    {
        var own = await _factory.SeedOutletAsync("Own" + form);
        var other = await _factory.SeedOutletAsync("Other" + form);
        // User names follow the form, for example createoutletga, so each case seeds its own
        // admin.
        await _factory.WithDbAsync((_, users) => PortalFactory.CreateUserAsync(users, form.ToLowerInvariant() + "ga", "GroupSuperAdmin", own.Group.GroupID));
        var client = await _factory.SignInAsync(form.ToLowerInvariant() + "ga");

        // CreateOutlet posts the other group's ID. The other forms post the admin's own group with
        // the other group's outlet, so the check covers where the outlet belongs as well as the
        // chosen group. One superset of fields serves every form, and each form binds only the
        // names it uses.
        var response = await client.PostFormAsync("/MasterSetup/" + form, new()
        {
            ["GroupID"] = (form == "CreateOutlet" ? other : own).Group.GroupID.ToString(), ["OutletID"] = other.Outlet.OutletID.ToString(),
            ["OutletName"] = "Sneak", ["Address"] = "x", ["Place"] = "y", ["UserName"] = "sneak" + form, ["Password"] = PortalFactory.Password,
            ["Items[0].IsSelected"] = "true", ["Items[0].ItemID"] = other.Item.ItemID.ToString(), ["ItemID"] = other.Item.ItemID.ToString(), ["WholesaleRateValue"] = "1"
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The refusal re-renders the form with its scope error instead of saving.
        Assert.Contains(error, await TextAsync(response));
    }
}
