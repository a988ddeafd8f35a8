/*
 * Integration tests for the SystemMgmt admin pages. They post forms as the platform admin, a group
 * admin or an outlet user, then read the rendered HTML back to check listings, searches, paging,
 * validation messages and redirects. Rows are seeded through PortalFactory or directly in the
 * database. Checks match exact table markup, so cell order in the views matters. AssertRedirect
 * resolves the Location header against a fixed base, so relative and absolute redirects compare by
 * path alone.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;

namespace Portal.Web.Tests;

public class SystemMgmtTests : IClassFixture<PortalFactory>
{
    private readonly PortalFactory _factory;

    public SystemMgmtTests(PortalFactory factory) => _factory = factory;

    /// <summary>
    /// Location may be relative, so it is resolved against a dummy base before comparison;
    /// StartsWith lets the redirect carry a query string.
    /// </summary>
    private static void AssertRedirect(HttpResponseMessage response, string path)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith(path, new Uri(new Uri("http://localhost"), response.Headers.Location!).PathAndQuery);
    }

    [Theory]
    [InlineData("/SystemMgmt/Users", "Users", "<td>admin</td>")]
    [InlineData("/SystemMgmt/Groups", "Groups", "PageGroup Group")]
    [InlineData("/SystemMgmt/Outlets", "Outlets", "PageGroup Outlet")]
    [InlineData("/SystemMgmt/Brands", "Brands", "<td>750 ml</td>")]
    [InlineData("/SystemMgmt/ItemSettings", "Item Settings", "PageGroup Brand")]
    [InlineData("/SystemMgmt/Categories", "Categories", "Create category")]
    [InlineData("/SystemMgmt/CreateCategory", "Create Category", "name=\"categoryName\"")]
    [InlineData("/SystemMgmt/ReorderItems", "Reorder Items", ">PageGroup Outlet</option>")]
    [InlineData("/SystemMgmt/Settings", "Settings", "Reorder items")]
    public async Task Each_page_renders_for_the_platform_admin(string url, string title, string content)
    {
        // The theory rows share one fixture, so only the first row seeds the PageGroup outlet that
        // the later rows' content checks rely on.
        if (!await _factory.WithDbAsync((db, _) => db.Outlets.AnyAsync(o => o.OutletName == "PageGroup Outlet")))
            await _factory.SeedOutletAsync("PageGroup");
        var page = await (await _factory.SignInAdminAsync()).GetStringAsync(url);
        Assert.Contains($"<h1>{title}</h1>", page);
        Assert.Contains(content, page);
    }

    [Fact]
    public async Task Search_narrows_the_users_and_the_second_page_shows_the_21st()
    {
        await _factory.WithDbAsync(async (db, users) =>
        {
            // Two-digit names keep the sort order 01 to 21, so twenty rows fill page 1 and pager21
            // alone lands on page 2.
            for (var i = 1; i <= 21; i++) await PortalFactory.CreateUserAsync(users, $"pager{i:00}", "OutletUser", 0);
            // The extra user does not match the search, so it shows the search narrows the list.
            return await PortalFactory.CreateUserAsync(users, "unpaged", "OutletUser", 0);
        });
        var client = await _factory.SignInAdminAsync();

        var first = await client.GetStringAsync("/SystemMgmt/Users?search=pager");
        var second = await client.GetStringAsync("/SystemMgmt/Users?search=pager&page=2");

        Assert.Contains("21 found. Page 1 of 2.", first);
        Assert.Contains("<td>pager20</td>", first);
        Assert.DoesNotContain("unpaged", first);
        Assert.DoesNotContain("<td>pager21</td>", first);
        Assert.Contains("<td>pager21</td>", second);
        Assert.DoesNotContain("<td>pager01</td>", second);
    }

    [Fact]
    public async Task A_deactivated_user_leaves_the_list_and_cannot_sign_in()
    {
        var user = await _factory.WithDbAsync((_, users) => PortalFactory.CreateUserAsync(users, "leaver", "OutletUser", 0));
        var client = await _factory.SignInAdminAsync();

        // showInactive False posts back the list's filter, so the redirect returns to the
        // active-only list.
        var response = await client.PostFormAsync("/SystemMgmt/ToggleUser", new() { ["id"] = user.Id, ["showInactive"] = "False" }, "/SystemMgmt/Users");

        AssertRedirect(response, "/SystemMgmt/Users");
        Assert.DoesNotContain("<td>leaver</td>", await client.GetStringAsync("/SystemMgmt/Users"));
        // The deactivated user is kept and still shows when inactive users are asked for.
        Assert.Contains("<td>leaver</td>", await client.GetStringAsync("/SystemMgmt/Users?showInactive=true"));
        var signIn = await _factory.NewClient().PostFormAsync("/Account/Login", new() { ["UserName"] = "leaver", ["Password"] = PortalFactory.Password });
        Assert.Contains("This account is inactive.", await signIn.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_group_admin_sees_only_their_group_and_is_forbidden_another_groups_outlet()
    {
        var own = await _factory.SeedOutletAsync("Mine");
        var other = await _factory.SeedOutletAsync("Theirs");
        // The group admin is bound only to a group, with no outlet argument.
        await _factory.WithDbAsync((_, users) => PortalFactory.CreateUserAsync(users, "mineadmin", "GroupSuperAdmin", own.Group.GroupID));
        var client = await _factory.SignInAsync("mineadmin");

        var users = await client.GetStringAsync("/SystemMgmt/Users");
        var outlets = await client.GetStringAsync("/SystemMgmt/Outlets");
        // Another group's outlet gives a redirect to the access-denied page, not a 403 status.
        var forbidden = await client.GetAsync($"/SystemMgmt/EditOutlet/{other.Outlet.OutletID}");

        Assert.Contains("<td>mineuser</td>", users);
        Assert.DoesNotContain("theirsuser", users);
        Assert.Contains("Mine Outlet", outlets);
        Assert.DoesNotContain("Theirs Outlet", outlets);
        AssertRedirect(forbidden, "/Account/AccessDenied");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/SystemMgmt/EditOutlet/{own.Outlet.OutletID}")).StatusCode);
    }

    [Fact]
    public async Task Editing_a_group_saves()
    {
        var seeded = await _factory.SeedOutletAsync("EditG");
        var client = await _factory.SignInAdminAsync();

        var response = await client.PostFormAsync("/SystemMgmt/EditGroup", new()
        {
            ["GroupID"] = seeded.Group.GroupID.ToString(), ["GroupName"] = "Renamed Group", ["ContactPerson"] = "Ravi",
            ["EmailID"] = "ravi@example.com", ["WhatsAppNo"] = "9876543210", ["Place"] = "Mysuru",
        }, $"/SystemMgmt/EditGroup/{seeded.Group.GroupID}");

        AssertRedirect(response, "/SystemMgmt/Groups");
        var list = await client.GetStringAsync("/SystemMgmt/Groups?search=Renamed");
        // The whole row is matched, so each edited field is checked in its column order.
        Assert.Contains("<td>Renamed Group</td><td>Ravi</td><td>ravi@example.com</td><td>9876543210</td><td>Mysuru</td>", list);
    }

    [Fact]
    public async Task Editing_an_outlet_checks_the_GSTIN_pattern_then_saves()
    {
        var seeded = await _factory.SeedOutletAsync("EditO");
        var client = await _factory.SignInAdminAsync();
        Dictionary<string, string> Form(string gstin) => new()
        {
            ["OutletID"] = seeded.Outlet.OutletID.ToString(), ["GroupID"] = seeded.Group.GroupID.ToString(), ["OutletName"] = "EditO Renamed",
            ["Address"] = "1 Main Road", ["Place"] = "Hubli", ["GSTIN"] = gstin, ["PhoneNos"] = "0836 123456",
        };
        var formPage = $"/SystemMgmt/EditOutlet/{seeded.Outlet.OutletID}";

        // The two GSTINs differ only in their thirteenth character, so the test pins the pattern
        // to that position.
        var refused = await client.PostFormAsync("/SystemMgmt/EditOutlet", Form("29ABCDE1234F0Z5"), formPage);
        var saved = await client.PostFormAsync("/SystemMgmt/EditOutlet", Form("29ABCDE1234F1Z5"), formPage);

        Assert.Contains("Invalid GSTIN format (15 characters).", await refused.Content.ReadAsStringAsync());
        AssertRedirect(saved, "/SystemMgmt/Outlets");
        Assert.Contains("<td>EditO Renamed</td><td>EditO Group</td><td>Hubli</td><td>29ABCDE1234F1Z5</td><td>0836 123456</td>",
            await client.GetStringAsync("/SystemMgmt/Outlets?search=EditO"));
    }

    [Fact]
    public async Task Editing_a_brand_saves_and_a_duplicate_name_is_refused()
    {
        var seeded = await _factory.SeedOutletAsync("EditB");
        // Seeding this outlet creates a brand named "TakenB Brand", which the first post then
        // tries to reuse.
        await _factory.SeedOutletAsync("TakenB");
        var categoryId = await _factory.WithDbAsync(async (db, _) =>
        {
            var category = new CategoryMaster { CategoryName = "EditB Whisky" };
            db.Categories.Add(category);
            await db.SaveChangesAsync();
            return category.CategoryID;
        });
        var client = await _factory.SignInAdminAsync();
        var formPage = $"/SystemMgmt/EditBrand/{seeded.Item.BrandID}";
        Dictionary<string, string> Form(string name) => new()
            { ["brandId"] = seeded.Item.BrandID.ToString(), ["brandName"] = name, ["categoryId"] = categoryId.ToString() };

        var duplicate = await client.PostFormAsync("/SystemMgmt/EditBrand", Form("TakenB Brand"), formPage);
        // A refused duplicate still redirects, and the message appears on the page it redirects
        // to.
        var refusal = await client.GetStringAsync(duplicate.Headers.Location!.OriginalString);
        var saved = await client.PostFormAsync("/SystemMgmt/EditBrand", Form("EditB Gold"), formPage);

        Assert.Contains("A brand with that name already exists.", refusal);
        AssertRedirect(saved, "/SystemMgmt/Brands");
        Assert.Contains("<td>EditB Gold</td><td>EditB Whisky</td>", await client.GetStringAsync("/SystemMgmt/Brands?search=EditB"));
    }

    [Fact]
    public async Task A_category_is_created_renamed_and_not_deleted_while_it_has_brands()
    {
        var client = await _factory.SignInAdminAsync();

        var created = await client.PostFormAsync("/SystemMgmt/CreateCategory",
            new() { ["categoryName"] = "Brandy", ["liquorGroupId"] = "", ["displayOrder"] = "7" });
        var id = await _factory.WithDbAsync((db, _) => db.Categories.Where(c => c.CategoryName == "Brandy").Select(c => c.CategoryID).SingleAsync());
        var renamed = await client.PostFormAsync($"/SystemMgmt/EditCategory/{id}",
            new() { ["categoryName"] = "Fine Brandy", ["liquorGroupId"] = "", ["displayOrder"] = "7" });
        await _factory.WithDbAsync(async (db, _) =>
        {
            // The brand is added directly to the database, giving the category a brand so the
            // delete below is refused.
            db.Brands.Add(new BrandMaster { BrandName = "Brandy Brand", CategoryID = id });
            return await db.SaveChangesAsync();
        });
        // The refused delete still redirects to the list, which shows why it was refused.
        var deleted = await client.PostFormAsync("/SystemMgmt/DeleteCategory", new() { ["id"] = id.ToString() }, "/SystemMgmt/Categories");

        AssertRedirect(created, "/SystemMgmt/Categories");
        AssertRedirect(renamed, "/SystemMgmt/Categories");
        AssertRedirect(deleted, "/SystemMgmt/Categories");
        var list = await client.GetStringAsync("/SystemMgmt/Categories");
        Assert.Contains("category has brands assigned.", list);
        // The row keeps display order 7 and the new name, with an empty liquor group column.
        Assert.Contains("<td>7</td><td>Fine Brandy</td><td></td><td>1</td>", list);
    }

    [Theory]
    [InlineData(1, 2, 3)]
    [InlineData(1, 1, 2)] // positions repeat when items are set for an outlet in two batches
    public async Task Moving_an_item_up_swaps_it_with_the_one_above(int first, int second, int third)
    {
        var seeded = await _factory.SeedOutletAsync($"Move{first}{second}{third}");
        await _factory.WithDbAsync(async (db, _) =>
        {
            // A freshly seeded outlet has exactly one OutletItem row, which gets the first
            // position.
            var row = await db.OutletItems.SingleAsync(oi => oi.OutletID == seeded.Outlet.OutletID);
            row.ItemPosition = first;
            foreach (var (ml, position) in new[] { (375, second), (180, third) })
            {
                var item = new ItemMaster { BrandID = seeded.Item.BrandID, BottleMl = ml };
                db.Items.Add(item);
                // Saved before its OutletItem is added, so the new item's generated ItemID can be
                // used.
                await db.SaveChangesAsync();
                db.OutletItems.Add(new OutletItemMaster { GroupID = seeded.Group.GroupID, OutletID = seeded.Outlet.OutletID, ItemID = item.ItemID, ItemPosition = position });
            }
            return await db.SaveChangesAsync();
        });
        var client = await _factory.SignInAdminAsync();
        var url = $"/SystemMgmt/ReorderItems?outletId={seeded.Outlet.OutletID}";
        // Each row may render its itemId more than once, so Distinct keeps the first occurrence of
        // each ID and the list follows display order.
        async Task<List<string>> OrderAsync() => Regex.Matches(await client.GetStringAsync(url), @"name=""itemId"" value=""(\d+)""")
            .Select(m => m.Groups[1].Value).Distinct().ToList();

        var before = await OrderAsync();
        var response = await client.PostFormAsync("/SystemMgmt/MoveItem",
            new() { ["outletId"] = seeded.Outlet.OutletID.ToString(), ["itemId"] = before[1], ["direction"] = "up" }, url);

        AssertRedirect(response, "/SystemMgmt/ReorderItems");
        // The second item swaps with the first and the third stays put, even when the first two
        // positions were equal.
        Assert.Equal(new[] { before[1], before[0], before[2] }, await OrderAsync());
        // The outlet user's daily sheet lists rows in the same order, so the reorder reaches the
        // operations screens too.
        var sheet = await (await _factory.SignInAsync(seeded.User.UserName!)).GetStringAsync("/Operations/DailySheet");
        Assert.Equal(new[] { before[1], before[0], before[2] },
            Regex.Matches(sheet, @"name=""Rows\[\d+\]\.ItemID"" value=""(\d+)""").Select(m => m.Groups[1].Value));
    }
}
