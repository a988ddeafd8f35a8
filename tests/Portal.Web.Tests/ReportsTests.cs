/*
 * Seeds one fixed data set per fixture and checks the exact table rows of each report against
 * figures worked by hand. ReportsFactory holds the seed in a Lazy task, so every test awaits the
 * same single run before it reads the outlet IDs. Most tests call the report as the platform
 * admin, who sees both groups. The last two test a group admin, who must see only group A's
 * outlets and rows.
 */
using Portal.Domain.Entities;

namespace Portal.Web.Tests;

/// <summary>
/// Two groups with an outlet each, March 2025 data (plus an April sheet and purchase that March
/// must ignore), and an admin of group A. The expected figures are worked out by hand in the comments.
/// </summary>
public class ReportsFactory : PortalFactory
{
    /// <summary>
    /// Lazy makes SeedAsync run once per factory, the first time Seeded is read. Later readers
    /// await the same task.
    /// </summary>
    private readonly Lazy<Task> _seed;
    public ReportsFactory() => _seed = new(SeedAsync);
    public Task Seeded => _seed.Value;
    /// <summary>
    /// Set by SeedAsync; they hold no value until Seeded has completed.
    /// </summary>
    public int OutletA, OutletB;

    private async Task SeedAsync()
    {
        var a = await SeedOutletAsync("RepA");
        var b = await SeedOutletAsync("RepB");
        (OutletA, OutletB) = (a.Outlet.OutletID, b.Outlet.OutletID);
        await WithDbAsync(async (db, users) =>
        {
            var a2 = new ItemMaster { Brand = new BrandMaster { BrandName = "RepA2 Brand" }, BottleMl = 180 };
            db.Items.Add(a2);
            await db.SaveChangesAsync();
            // Short aliases for the IDs, so the rows below fit on one line each.
            int ga = a.Group.GroupID, gb = b.Group.GroupID, oa = OutletA, ob = OutletB, i1 = a.Item.ItemID, i2 = a2.ItemID;
            DateTime d10 = new(2025, 3, 10), d11 = new(2025, 3, 11), apr = new(2025, 4, 2);
            // Group A has two March days for item 1 and one for item 2, plus one later-month sheet
            // that March reports must leave out. Group B has one sheet.
            db.DailySheets.AddRange(
                new DailySheet { GroupID = ga, OutletID = oa, ItemID = i1, EntryDate = d10, OBStock = 10, PurchaseQty = 12, RetailSaleQty = 4, RetailSaleAmount = 600, WholesaleQty = 2, WholeSaleAmount = 260, PurchaseRate = 100, AROED = 20, ClosingStock = 16 },
                new DailySheet { GroupID = ga, OutletID = oa, ItemID = i1, EntryDate = d11, OBStock = 16, RetailSaleQty = 3, RetailSaleAmount = 450, PurchaseRate = 100, AROED = 15, ClosingStock = 13 },
                new DailySheet { GroupID = ga, OutletID = oa, ItemID = i2, EntryDate = d10, RetailSaleQty = 1, RetailSaleAmount = 200, WholesaleQty = 5, WholeSaleAmount = 1500, PurchaseRate = 150, AROED = 10, ClosingStock = 20 },
                new DailySheet { GroupID = ga, OutletID = oa, ItemID = i2, EntryDate = apr, RetailSaleQty = 15, RetailSaleAmount = 3000, PurchaseRate = 150, ClosingStock = 5 },
                new DailySheet { GroupID = gb, OutletID = ob, ItemID = b.Item.ItemID, EntryDate = d10, RetailSaleQty = 2, RetailSaleAmount = 300, PurchaseRate = 100, AROED = 5, ClosingStock = 8 });
            // Later-month purchase of 9 boxes must not appear in March totals.
            db.Purchases.AddRange(
                new Purchase { GroupID = ga, OutletID = oa, ItemID = i1, PurchaseDate = d10, BoxQty = 1, Amount = 1200, AROED = 60, TCS = 12 },
                new Purchase { GroupID = ga, OutletID = oa, ItemID = i2, PurchaseDate = d10, BoxQty = 2, BottlesQty = 3, Amount = 3000, AROED = 90, TCS = 30 },
                new Purchase { GroupID = ga, OutletID = oa, ItemID = i2, PurchaseDate = apr, BoxQty = 9, Amount = 9000 },
                new Purchase { GroupID = gb, OutletID = ob, ItemID = b.Item.ItemID, PurchaseDate = d11, BottlesQty = 5, Amount = 500, AROED = 25, TCS = 5 });
            db.CashEntries.AddRange(
                new CashEntry { GroupID = ga, OutletID = oa, EntryDate = d10, Expenses = 50 },
                new CashEntry { GroupID = ga, OutletID = oa, EntryDate = d11, Expenses = 25 },
                new CashEntry { GroupID = gb, OutletID = ob, EntryDate = d10, Expenses = 10 });
            db.StockTransfers.AddRange(
                new StockTransfer { GroupID = ga, OutletID = oa, ItemID = i1, TransferDate = d10, Direction = "Out", Qty = 1 },
                new StockTransfer { GroupID = ga, OutletID = oa, ItemID = i2, TransferDate = d11.AddHours(14), Direction = "In", Qty = 2 });
            await db.SaveChangesAsync();
            // repadmin is a group admin of group A only and has no outlet.
            return await CreateUserAsync(users, "repadmin", "GroupSuperAdmin", ga);
        });
    }
}

public class ReportsTests : IClassFixture<ReportsFactory>
{
    private const string March = "from=2025-03-01&to=2025-03-31";
    private readonly ReportsFactory _factory;

    public ReportsTests(ReportsFactory factory) => _factory = factory;

    private async Task<string> AsPlatformAsync(string url)
    {
        await _factory.Seeded;
        // Awaits the seed, then signs in again on every call.
        return await (await _factory.SignInAdminAsync()).GetStringAsync(url);
    }

    [Fact]
    public async Task Hub_links_to_the_nine_reports()
    {
        var page = await AsPlatformAsync("/Reports");
        foreach (var action in new[] { "DailySheetReport", "PurchaseSummary", "GrossProfit", "NetProfit", "MonthlyStatement",
                     "ItemwiseClosingStock", "GroupwiseClosingStock", "TransactionSummary", "Brandwise" })
            Assert.Contains($"href=\"/Reports/{action}\"", page);
    }

    [Fact]
    public async Task Daily_sheet_report_lists_the_outlets_sheet_for_the_date()
    {
        var page = await AsPlatformAsync($"/Reports/DailySheetReport?outletId={_factory.OutletA}&date=2025-03-10");
        // Columns run opening, purchase, add, less, wholesale qty and amount, retail qty and
        // amount, and closing, taken from item 1's sheet as seeded.
        Assert.Contains("<tr><td>RepA Brand 750ml</td><td>10.00</td><td>12.00</td><td>0.00</td><td>0.00</td><td>2.00</td><td>260.00</td><td>4.00</td><td>600.00</td><td>16.00</td></tr>", page);
        Assert.Contains("<tr><td>RepA2 Brand 180ml</td>", page);
    }

    [Fact]
    public async Task Purchase_summary_totals_each_outlet_and_brand_in_range()
    {
        var page = await AsPlatformAsync("/Reports/PurchaseSummary?" + March);
        // Columns are boxes, bottles, amount, AROED and TCS, summed per outlet and brand over
        // March only.
        Assert.Contains("<tr><td>RepA Outlet</td><td>RepA Brand</td><td>1.00</td><td>0.00</td><td>1200.00</td><td>60.00</td><td>12.00</td></tr>", page);
        Assert.Contains("<tr><td>RepA Outlet</td><td>RepA2 Brand</td><td>2.00</td><td>3.00</td><td>3000.00</td><td>90.00</td><td>30.00</td></tr>", page);
        Assert.Contains("<tr><td>RepB Outlet</td><td>RepB Brand</td><td>0.00</td><td>5.00</td><td>500.00</td><td>25.00</td><td>5.00</td></tr>", page);
    }

    [Fact]
    public async Task Gross_profit_is_sales_less_sold_quantity_at_purchase_rate()
    {
        // A: sales 600+260+450+200+1500 = 3010; cost (4+2)*100 + 3*100 + (1+5)*150 = 1800.
        var page = await AsPlatformAsync("/Reports/GrossProfit?" + March);
        Assert.Contains("<tr><td>RepA Outlet</td><td>3010.00</td><td>1800.00</td><td>1210.00</td></tr>", page);
        // B: sales 300 less cost 2 × 100 = 200 gives 100.
        Assert.Contains("<tr><td>RepB Outlet</td><td>300.00</td><td>200.00</td><td>100.00</td></tr>", page);
    }

    [Fact]
    public async Task Net_profit_also_takes_off_aroed_and_cash_expenses()
    {
        // A: 1210 - AROED (20+15+10) - expenses (50+25) = 1090; B: 100 - 5 - 10 = 85.
        var page = await AsPlatformAsync("/Reports/NetProfit?" + March);
        Assert.Contains("<tr><td>RepA Outlet</td><td>3010.00</td><td>1800.00</td><td>1210.00</td><td>45.00</td><td>75.00</td><td>1090.00</td></tr>", page);
        Assert.Contains("<tr><td>RepB Outlet</td><td>300.00</td><td>200.00</td><td>100.00</td><td>5.00</td><td>10.00</td><td>85.00</td></tr>", page);
    }

    [Fact]
    public async Task Monthly_statement_values_closing_stock_from_each_items_latest_sheet_in_the_month()
    {
        // A closing value: item 1 on the 11th 13*100 + item 2 on the 10th 20*150 (April ignored) = 4300.
        var page = await AsPlatformAsync("/Reports/MonthlyStatement?year=2025&month=3");
        // A: purchases 1200 + 3000 = 4200, wholesale 260 + 1500 = 1760, retail 600 + 450 + 200 =
        // 1250, gross 1210. B: purchase 500, retail 300, gross 100, closing 8 × 100 = 800.
        Assert.Contains("<tr><td>RepA Outlet</td><td>4200.00</td><td>1760.00</td><td>1250.00</td><td>1210.00</td><td>4300.00</td></tr>", page);
        Assert.Contains("<tr><td>RepB Outlet</td><td>500.00</td><td>0.00</td><td>300.00</td><td>100.00</td><td>800.00</td></tr>", page);
    }

    [Fact]
    public async Task Itemwise_closing_stock_takes_each_items_latest_sheet_up_to_the_date()
    {
        var page = await AsPlatformAsync("/Reports/ItemwiseClosingStock?asOf=2025-03-31");
        // Item 1's latest sheet is the later March day: 13 at 100 gives 1300. Item 2's value is 20
        // × 150 = 3000.
        Assert.Contains("<tr><td>RepA Outlet</td><td>RepA Brand 750ml</td><td>2025-03-11</td><td>13.00</td><td>1300.00</td></tr>", page);
        Assert.Contains("<tr><td>RepA Outlet</td><td>RepA2 Brand 180ml</td><td>2025-03-10</td><td>20.00</td><td>3000.00</td></tr>", page);
        Assert.Contains("<tr><td>RepB Outlet</td><td>RepB Brand 750ml</td><td>2025-03-10</td><td>8.00</td><td>800.00</td></tr>", page);
    }

    [Fact]
    public async Task Groupwise_closing_stock_sums_each_outlets_latest_sheets_up_to_the_date()
    {
        var page = await AsPlatformAsync("/Reports/GroupwiseClosingStock?asOf=2025-03-31");
        // A sums its items' latest closings, 13 + 20 = 33, valued at 1300 + 3000 = 4300.
        Assert.Contains("<tr><td>RepA Group</td><td>RepA Outlet</td><td>33.00</td><td>4300.00</td></tr>", page);
        Assert.Contains("<tr><td>RepB Group</td><td>RepB Outlet</td><td>8.00</td><td>800.00</td></tr>", page);
    }

    [Fact]
    public async Task Transaction_summary_counts_each_outlets_entries()
    {
        var page = await AsPlatformAsync("/Reports/TransactionSummary?" + March);
        // Columns: purchase count and amount, sheet count, wholesale and retail amounts, transfer
        // count and cash entry count. A has 2 purchases worth 4200, 3 March sheets, 2 transfers
        // and 2 cash entries.
        Assert.Contains("<tr><td>RepA Outlet</td><td>2</td><td>4200.00</td><td>3</td><td>1760.00</td><td>1250.00</td><td>2</td><td>2</td></tr>", page);
        Assert.Contains("<tr><td>RepB Outlet</td><td>1</td><td>500.00</td><td>1</td><td>0.00</td><td>300.00</td><td>0</td><td>1</td></tr>", page);
        // The 14:00 transfer on the 11th counts when the range ends on the 11th.
        var lastDay = await AsPlatformAsync("/Reports/TransactionSummary?from=2025-03-11&to=2025-03-11");
        // On that one day A has no purchase, one sheet with retail 450, the timed transfer and one
        // cash entry.
        Assert.Contains("<tr><td>RepA Outlet</td><td>0</td><td>0.00</td><td>1</td><td>0.00</td><td>450.00</td><td>1</td><td>1</td></tr>", lastDay);
    }

    [Fact]
    public async Task Brandwise_orders_brands_by_wholesale_plus_retail()
    {
        // Grand totals: RepA2 1500+200 = 1700, RepA 260+1050 = 1310, RepB 300 (by retail alone RepA2 would be last).
        var page = await AsPlatformAsync("/Reports/Brandwise?" + March);
        // RepA2's 27 is its purchased quantity, 2 boxes and 3 bottles, with 20 as closing stock.
        var a2 = page.IndexOf("<tr><td>RepA2 Brand</td><td>27.00</td><td>1500.00</td><td>200.00</td><td>1700.00</td><td>20.00</td></tr>");
        var a = page.IndexOf("<tr><td>RepA Brand</td><td>12.00</td><td>260.00</td><td>1050.00</td><td>1310.00</td><td>13.00</td></tr>");
        var b = page.IndexOf("<tr><td>RepB Brand</td><td>5.00</td><td>0.00</td><td>300.00</td><td>300.00</td><td>8.00</td></tr>");
        // IndexOf gives −1 for a missing row, so the check needs every row present and in order;
        // the page is the failure message.
        Assert.True(a2 > 0 && a > a2 && b > a, page);
    }

    [Theory]
    [InlineData("DailySheetReport?date=2025-03-10&")]
    [InlineData("PurchaseSummary?" + March + "&")]
    [InlineData("GrossProfit?" + March + "&")]
    [InlineData("NetProfit?" + March + "&")]
    [InlineData("MonthlyStatement?year=2025&month=3&")]
    [InlineData("ItemwiseClosingStock?asOf=2025-03-31&")]
    [InlineData("TransactionSummary?" + March + "&")]
    public async Task Group_admin_sees_only_the_groups_outlets_and_no_rows_for_another_groups_outlet(string report)
    {
        await _factory.Seeded;
        var client = await _factory.SignInAsync("repadmin");
        // Each report path ends in "&", so the outlet filter is appended as its last parameter.
        var own = await client.GetStringAsync($"/Reports/{report}outletId={_factory.OutletA}");
        var other = await client.GetStringAsync($"/Reports/{report}outletId={_factory.OutletB}");

        Assert.Contains("<td>RepA", own);
        // The outlet picker lists only the group's own outlet, even when another group's outlet
        // was requested.
        Assert.Contains($"<option value=\"{_factory.OutletA}\"", other);
        Assert.DoesNotContain($"<option value=\"{_factory.OutletB}\"", other);
        // No table cells at all means the foreign outlet filter returned an empty report instead
        // of falling back to other data.
        Assert.DoesNotContain("<td>", other);
    }

    [Theory]
    [InlineData("GroupwiseClosingStock?asOf=2025-03-31")]
    [InlineData("Brandwise?" + March)]
    public async Task Group_admin_reports_without_an_outlet_filter_cover_only_the_group(string report)
    {
        await _factory.Seeded;
        var page = await (await _factory.SignInAsync("repadmin")).GetStringAsync("/Reports/" + report);
        Assert.Contains("<td>RepA", page);
        // Without a filter the report covers every outlet the user may see, and for repadmin no
        // group B name may appear anywhere on the page.
        Assert.DoesNotContain("RepB", page);
    }
}
