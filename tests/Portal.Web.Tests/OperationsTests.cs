/*
 * Drives the outlet operations screens through real HTTP as a signed-in outlet user, then reads
 * the database to check what each save stored. Every test seeds its own outlet, so the shared
 * fixture database never mixes data between tests. The seeded outlet has one item with opening
 * stock 10, retail rate 150 and invoice rate 100, and the expected figures start from those
 * values. SubmitAsync copies every input a page renders, including the antiforgery token,
 * overrides chosen fields and posts the result. A last class opens each screen once on the SQLite
 * install.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;

namespace Portal.Web.Tests;

public class OperationsTests : IClassFixture<PortalFactory>
{
    /// <summary>
    /// The query-string form of the fixed test day; Day is the same day as a DateTime, used to find
    /// the stored DailySheet row.
    /// </summary>
    private const string D = "2025-03-10";
    private static readonly DateTime Day = new(2025, 3, 10);
    private readonly PortalFactory _factory;

    public OperationsTests(PortalFactory factory) => _factory = factory;

    /// <summary>Reads the inputs of a page as a user's browser would post them, changes some, and posts.</summary>
    internal static async Task<HttpResponseMessage> SubmitAsync(HttpClient client, string page, string action, Dictionary<string, string> changes, string? html = null)
    {
        // When html is passed, the page argument is never fetched, so callers pass "" to post a
        // page they loaded earlier.
        html ??= await client.GetStringAsync(page);
        var fields = new Dictionary<string, string>();
        // Only input tags whose name attribute comes before value are matched, so select and
        // textarea values are not carried over. The hidden __RequestVerificationToken input also
        // matches, which is how posts pass antiforgery without further work. A repeated name keeps
        // its last value.
        foreach (Match m in Regex.Matches(html, @"<input[^>]*\bname=""([^""]+)""[^>]*\bvalue=""([^""]*)"""))
            fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        // Changes are applied after the page's values, so they win, and keys the page does not
        // render are still posted.
        foreach (var (k, v) in changes) fields[k] = v;
        return await client.PostAsync(action, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// Expects name and value side by side with one space between, as the daily sheet renders its
    /// row inputs. decimal.Parse throws when no such input exists.
    /// </summary>
    private static decimal Field(string html, string name) =>
        decimal.Parse(Regex.Match(html, $@"name=""{Regex.Escape(name)}"" value=""([^""]*)""").Groups[1].Value);

    private async Task<(OutletMaster Outlet, ItemMaster Item, HttpClient Client)> OutletUserAsync(string name)
    {
        var s = await _factory.SeedOutletAsync(name);
        // The sign-in name must match the lower-cased name plus "user" that SeedOutletAsync gave
        // the outlet user.
        return (s.Outlet, s.Item, await _factory.SignInAsync(name.ToLowerInvariant() + "user"));
    }

    private Task<DailySheet> SheetAsync(int outletId, DateTime day) =>
        _factory.WithDbAsync((db, _) => db.DailySheets.AsNoTracking().SingleAsync(d => d.OutletID == outletId && d.EntryDate == day));

    [Fact]
    public async Task Daily_sheet_save_writes_total_and_closing_by_the_formula()
    {
        var (outlet, _, client) = await OutletUserAsync("DsSave");
        // Kept unsaved so both posts carry the form as first loaded, with its row still unsaved.
        var unsaved = await client.GetStringAsync("/Operations/DailySheet?date=" + D);
        var changes = new Dictionary<string, string>
        {
            ["Rows[0].PurchaseQty"] = "5", ["Rows[0].AddQty"] = "3", ["Rows[0].LessQty"] = "1",
            ["Rows[0].WholesaleQty"] = "2", ["Rows[0].RetailSaleQty"] = "4",
        };
        // The sheet is first loaded with opening 10 taken from the retail rate's OpeningStock.
        var response = await SubmitAsync(client, "", "/Operations/DailySheet", changes, unsaved);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Saving the page as first loaded again (its row still ID 0) updates the same sheet.
        await SubmitAsync(client, "", "/Operations/DailySheet", changes, unsaved);
        var sheet = await SheetAsync(outlet.OutletID, Day);
        Assert.Equal(17m, sheet.Total);          // 10 + 5 + 3 - 1
        Assert.Equal(11m, sheet.ClosingStock);   // 17 - 2 - 4
        // Retail sale 4 at retail rate 150 gives 600.
        Assert.Equal(600m, sheet.RetailSaleAmount);
    }

    [Fact]
    public async Task Purchase_of_2_boxes_and_5_bottles_at_100_is_29_bottles_for_2900_on_the_daily_sheet()
    {
        var (outlet, item, client) = await OutletUserAsync("Pur");
        var response = await SubmitAsync(client, "/Operations/Purchase", "/Operations/Purchase", new()
        {
            ["ItemID"] = item.ItemID.ToString(), ["PurchaseDate"] = D, ["BoxQty"] = "2", ["BottlesQty"] = "5", ["InvoiceRate"] = "100",
        });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var purchase = await _factory.WithDbAsync((db, _) => db.Purchases.SingleAsync(p => p.OutletID == outlet.OutletID));
        Assert.Equal(2900m, purchase.Amount);
        // The purchase must also reach the day's sheet as purchased quantity.
        Assert.Equal(29m, Field(await client.GetStringAsync("/Operations/DailySheet?date=" + D), "Rows[0].PurchaseQty"));
    }

    [Theory]
    [InlineData("InvPur", "/Operations/Purchase", true, "In", "Selected item is not assigned to your outlet.")]
    [InlineData("InvTrf", "/Operations/StockTransfer", true, "In", "Selected item is not assigned to your outlet.")]
    [InlineData("InvDir", "/Operations/StockTransfer", false, "Sideways", "Direction must be In or Out.")]
    [InlineData("InvRel", "/Operations/StockTransfer", false, "In", "Select another outlet of your group.")]
    public async Task Invalid_entry_shows_its_error_on_the_form_and_saves_nothing(string name, string url, bool foreignItem, string direction, string error)
    {
        var (outlet, item, client) = await OutletUserAsync(name);
        // A foreign item is created with a brand but no OutletItemMaster row, so it is not
        // assigned to the outlet.
        var itemId = foreignItem
            ? await _factory.WithDbAsync(async (db, _) =>
            {
                var other = new ItemMaster { Brand = new BrandMaster { BrandName = name + " Other" }, BottleMl = 375 };
                db.Items.Add(other);
                await db.SaveChangesAsync();
                return other.ItemID;
            })
            : item.ItemID;
        // One dictionary serves both forms. Fields that one form does not use are posted anyway.
        // For the InvRel case the related outlet comes from a newly seeded outlet, and
        // SeedOutletAsync always gives it a new group of its own.
        var response = await SubmitAsync(client, url, url, new()
        {
            ["ItemID"] = itemId.ToString(), ["PurchaseDate"] = D, ["BoxQty"] = "1", ["InvoiceRate"] = "100",
            ["TransferDate"] = D, ["Direction"] = direction, ["Qty"] = "2", ["Reason"] = "test",
            ["RelatedOutletID"] = name == "InvRel" ? (await _factory.SeedOutletAsync("InvRelOther")).Outlet.OutletID.ToString() : "",
        });
        // OK rather than Redirect means the form was shown again with its errors.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains(error, await response.Content.ReadAsStringAsync());
        // Both tables are counted, so a rejected entry must save nothing in either table.
        Assert.Equal(0, await _factory.WithDbAsync(async (db, _) =>
            await db.Purchases.CountAsync(p => p.OutletID == outlet.OutletID) + await db.StockTransfers.CountAsync(t => t.OutletID == outlet.OutletID)));
    }

    [Theory]
    [InlineData("In", 4, 0)]
    [InlineData("Out", 0, 4)]
    public async Task Stock_transfer_lands_in_add_or_less_quantity(string direction, decimal add, decimal less)
    {
        var (outlet, item, client) = await OutletUserAsync("Trf" + direction);
        var response = await SubmitAsync(client, "/Operations/StockTransfer", "/Operations/StockTransfer", new()
        {
            ["ItemID"] = item.ItemID.ToString(), ["TransferDate"] = D, ["Direction"] = direction, ["Qty"] = "4", ["Reason"] = "move",
        });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var sheet = await SheetAsync(outlet.OutletID, Day);
        // Opening 10 plus an In of 4 gives closing 14, and an Out of 4 gives 6.
        Assert.Equal((add, less, 10 + add - less), (sheet.AddQty, sheet.LessQty, sheet.ClosingStock));
    }

    [Fact]
    public async Task Import_purchase_saves_the_rows_with_a_quantity_and_skips_the_others()
    {
        var (outlet, _, client) = await OutletUserAsync("Imp");
        // A second item assigned at position 2 gives the import page a second row, which is left
        // without a quantity.
        await _factory.WithDbAsync(async (db, _) =>
        {
            var second = new ItemMaster { Brand = new BrandMaster { BrandName = "Imp Second" }, BottleMl = 180, InvoiceRate = 50 };
            db.Items.Add(second);
            await db.SaveChangesAsync();
            db.OutletItems.Add(new OutletItemMaster { GroupID = outlet.GroupID, OutletID = outlet.OutletID, ItemID = second.ItemID, ItemPosition = 2 });
            return await db.SaveChangesAsync();
        });
        // Only Rows[0] gets quantities. SingleAsync below then proves the empty second row was
        // skipped.
        await SubmitAsync(client, "/Operations/ImportPurchase?date=" + D, "/Operations/ImportPurchase", new()
        {
            ["Rows[0].BoxQty"] = "1", ["Rows[0].BottlesQty"] = "2", ["Rows[0].TCS"] = "7",
        });
        var purchase = await _factory.WithDbAsync((db, _) => db.Purchases.SingleAsync(p => p.OutletID == outlet.OutletID));
        // One box and two bottles come to 14 bottles at invoice rate 100, so the amount is 1400;
        // TCS is stored as entered.
        Assert.Equal((Day, 1400m, 7m), (purchase.PurchaseDate, purchase.Amount, purchase.TCS));
    }

    [Fact]
    public async Task Wholesale_entry_saves_quantity_and_rate()
    {
        var (outlet, _, client) = await OutletUserAsync("Whs");
        await SubmitAsync(client, "/Operations/WholesaleEntry?date=" + D, "/Operations/WholesaleEntry", new()
        {
            ["Rows[0].WholesaleQty"] = "2", ["Rows[0].WholesaleRate"] = "120",
        });
        var sheet = await SheetAsync(outlet.OutletID, Day);
        // 2 × 120 gives 240, and closing is opening 10 less 2.
        Assert.Equal((2m, 240m, 8m), (sheet.WholesaleQty, sheet.WholeSaleAmount, sheet.ClosingStock));
    }

    [Fact]
    public async Task Wholesale_save_after_a_transfer_made_the_days_sheet_keeps_the_transfer()
    {
        var (outlet, item, client) = await OutletUserAsync("WhsTrf");
        // Loaded before the transfer exists, so the wholesale post comes from a page that does not
        // know about the day's sheet.
        var unsaved = await client.GetStringAsync("/Operations/WholesaleEntry?date=" + D);
        await SubmitAsync(client, "/Operations/StockTransfer", "/Operations/StockTransfer", new()
        {
            ["ItemID"] = item.ItemID.ToString(), ["TransferDate"] = D, ["Direction"] = "In", ["Qty"] = "4", ["Reason"] = "move",
        });
        await SubmitAsync(client, "", "/Operations/WholesaleEntry", new() { ["Rows[0].WholesaleQty"] = "2", ["Rows[0].WholesaleRate"] = "120" }, unsaved);
        var sheet = await SheetAsync(outlet.OutletID, Day);
        // The transfer's Add of 4 must stay: total is 10 + 4 = 14 and closing is 14 − 2 = 12.
        Assert.Equal((4m, 2m, 14m, 12m), (sheet.AddQty, sheet.WholesaleQty, sheet.Total, sheet.ClosingStock));
    }

    [Fact]
    public async Task Cash_entry_shows_expected_cash_and_variance()
    {
        var (outlet, item, client) = await OutletUserAsync("Cash");
        await _factory.WithDbAsync((db, _) =>
        {
            // A sheet with retail sales of 300 is the cash that the day's sales bring in.
            db.DailySheets.Add(new DailySheet { GroupID = outlet.GroupID, OutletID = outlet.OutletID, ItemID = item.ItemID, EntryDate = Day, RetailSaleAmount = 300 });
            return db.SaveChangesAsync();
        });
        await SubmitAsync(client, "/Operations/CashEntry?date=" + D, "/Operations/CashEntry", new()
        {
            ["OpeningCash"] = "1000", ["CashDeposited"] = "500", ["Expenses"] = "100", ["ClosingCash"] = "650", ["Remarks"] = "ok",
        });
        var page = await client.GetStringAsync("/Operations/CashEntry?date=" + D);
        // Expected cash 700 = opening 1000 + retail 300 − deposited 500 − expenses 100; variance
        // is closing 650 − 700 = −50.
        Assert.Contains("Expected cash: <span id=\"expected\">700.00</span>", page);
        Assert.Contains("Variance: <span id=\"variance\">-50.00</span>", page);
    }

    [Fact]
    public async Task Closing_the_day_shows_it_closed_and_a_later_save_changes_nothing()
    {
        var (outlet, _, client) = await OutletUserAsync("Close");
        await SubmitAsync(client, "/Operations/DailySheet?date=" + D, "/Operations/DailySheet", new() { ["Rows[0].RetailSaleQty"] = "2" });
        // The closing page is read only for its token, and the post goes to the Close action.
        var response = await SubmitAsync(client, "/Operations/ClosingEntry?date=" + D, "/Operations/Close", new());
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("Day closed.", await client.GetStringAsync("/Operations/ClosingEntry?date=" + D));
        Assert.Contains("This day is closed.", await client.GetStringAsync("/Operations/WholesaleEntry?date=" + D));

        // Posted after closing, this save must leave the stored figures unchanged.
        await SubmitAsync(client, "/Operations/DailySheet?date=" + D, "/Operations/DailySheet", new() { ["Rows[0].RetailSaleQty"] = "5" });
        var sheet = await SheetAsync(outlet.OutletID, Day);
        // Retail stays 2 and closing stays 10 − 2 = 8.
        Assert.Equal((true, 2m, 8m), (sheet.IsClosed, sheet.RetailSaleQty, sheet.ClosingStock));
    }

    [Fact]
    public async Task Opening_stock_is_the_last_closing_or_else_the_retail_rate_opening_stock()
    {
        var (_, _, client) = await OutletUserAsync("Open");
        // With no earlier sheet, the opening stock falls back to the retail rate's OpeningStock of
        // 10.
        Assert.Equal(10m, Field(await client.GetStringAsync("/Operations/DailySheet?date=" + D), "Rows[0].OBStock"));
        await SubmitAsync(client, "/Operations/DailySheet?date=" + D, "/Operations/DailySheet", new() { ["Rows[0].RetailSaleQty"] = "3" });
        // The next day opens with the saved day's closing, 10 − 3 = 7.
        Assert.Equal(7m, Field(await client.GetStringAsync("/Operations/DailySheet?date=2025-03-11"), "Rows[0].OBStock"));
    }

    [Fact]
    public async Task Daily_sheet_defaults_answer_as_json()
    {
        var (outlet, item, client) = await OutletUserAsync("Json");
        var response = await client.GetAsync($"/Operations/GetDailySheetDefaults?outletId={outlet.OutletID}&itemId={item.ItemID}&date={D}");
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        var json = await response.Content.ReadAsStringAsync();
        // The checks match camelCase property names and whole-number formatting in the JSON body.
        Assert.Contains("\"obStock\":10", json);
        Assert.Contains("\"retailRate\":150", json);
        var other = await _factory.SeedOutletAsync("JsonOther");
        var foreign = await client.GetStringAsync($"/Operations/GetDailySheetDefaults?outletId={other.Outlet.OutletID}&itemId={other.Item.ItemID}&date={D}");
        // Asking for another group's outlet does not fail; it answers with an opening stock of 0.
        Assert.Contains("\"obStock\":0", foreign);
    }
}

public class OfflineOperationsTests : IClassFixture<OfflineStartTests.OfflineFactory>
{
    private readonly OfflineStartTests.OfflineFactory _factory;

    public OfflineOperationsTests(OfflineStartTests.OfflineFactory factory) => _factory = factory;

    [Theory]
    [InlineData("DailySheet", "Daily Sheet")]
    [InlineData("Purchase", "Purchase Entry")]
    [InlineData("ImportPurchase", "Import Purchase")]
    [InlineData("WholesaleEntry", "Wholesale Entry")]
    [InlineData("ClosingEntry", "Closing Entry")]
    [InlineData("CashEntry", "Cash Entry")]
    [InlineData("StockTransfer", "Stock Transfer")]
    public async Task Outlet_screen_opens_offline(string action, string title)
    {
        await _factory.SeedOutletAsync("Off" + action);
        // Lower-casing "Off" plus the action rebuilds the user name that SeedOutletAsync created.
        var client = await _factory.SignInAsync("off" + action.ToLowerInvariant() + "user");
        var page = await client.GetStringAsync("/Operations/" + action);
        Assert.Contains($"<h1>{title}</h1>", page);
    }
}
