/*
 * Serves the sync protocol between a central server and outlet instances running on SQLite.
 * ResolveOutletContextAsync maps a caller to an outlet and group, using either a device token
 * header or a cookie session, and pull-master and push-entries both refuse the request when it
 * yields nothing. A new instance calls provision, which logs in to the central server's Identity
 * form, calls that server's register-device, and stores the returned token id locally; provisioned
 * reports whether such a token exists. pull-master returns reference data changed after a
 * timestamp. push-entries upserts offline rows by SyncId with last-write-wins and saves everything
 * in one SaveChangesAsync call at the end.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Sync;

namespace Portal.Web.Controllers;

/// Sync API consumed by desktop outlet instances and SQLite provisioning.
[ApiController]
[Route("api/sync")]
[AllowAnonymous]   // device-token auth is enforced manually per-endpoint below
public class SyncController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly UserManager<AppUser> _users;
    /// <summary>
    /// Read only for Database:Provider, which gates the SQLite-only endpoints.
    /// </summary>
    private readonly IConfiguration _config;

    public SyncController(AppDbContext db, UserManager<AppUser> users, IConfiguration config)
    {
        _db = db;
        _users = users;
        _config = config;
    }

    /// Resolves the calling outlet/group from either an `X-Device-Token` header (SQLite/provisioned
    /// instances, using the device token itself) or a cookie session + OutletUser role. A well-formed
    /// device token that is unknown or revoked yields null without trying the cookie session.
    /// Returns null if neither applies.
    private async Task<OutletContext?> ResolveOutletContextAsync()
    {
        // A header that is missing or not a valid Guid falls through to the cookie check. A header
        // that parses as a Guid always returns from inside this block.
        if (Request.Headers.TryGetValue("X-Device-Token", out var tokenHeader)
            && Guid.TryParse(tokenHeader.ToString(), out var tokenId))
        {
            // Revoked tokens are filtered in the query, so a revoked token behaves the same as an
            // unknown one.
            var token = await _db.DeviceTokens.FirstOrDefaultAsync(t => t.Id == tokenId && !t.IsRevoked);
            return token is null ? null : new OutletContext(token.OutletID, token.GroupID);
        }

        // The class is AllowAnonymous, so the role check here is what limits cookie callers to
        // OutletUser accounts.
        if (User.Identity?.IsAuthenticated == true && User.IsInRole("OutletUser"))
        {
            var user = await _users.GetUserAsync(User);
            // An OutletUser account with no OutletID gets no context. The group comes from the
            // account rather than from the outlet row.
            if (user?.OutletID is int outletId)
                return new OutletContext(outletId, user.GroupID);
        }

        return null;
    }

    /// Cookie-auth only (OutletUser): registers a device token for the calling account's outlet,
    /// so a provisioned SQLite instance can switch to device-token auth without re-entering
    /// the user's password on every pull/push.
    [HttpPost("register-device")]
    [Authorize(Roles = "OutletUser")]
    public async Task<IActionResult> RegisterDevice()
    {
        // The class-level AllowAnonymous overrides the role in the attribute above, so it is checked here.
        var user = await _users.GetUserAsync(User);
        // Forbid is returned for anonymous callers, for accounts without an outlet, and for
        // accounts outside OutletUser.
        if (user is null || user.OutletID is null || !User.IsInRole("OutletUser"))
            return Forbid();

        // The token copies the account's outlet and group at creation time.
        // ResolveOutletContextAsync later reads these stored values and ignores the account.
        var token = new DeviceToken { OutletID = user.OutletID.Value, GroupID = user.GroupID };
        _db.DeviceTokens.Add(token);
        await _db.SaveChangesAsync();

        // token.Id is read only after SaveChangesAsync, by which point the key has been assigned.
        // Provision on the local instance parses this deviceToken property.
        return Ok(new { deviceToken = token.Id });
    }

    /// SQLite-only. Reports whether a device token has already been issued for this instance.
    [HttpGet("provisioned")]
    public async Task<IActionResult> Provisioned()
    {
        // Any other provider value, including a missing one, answers 404 so the endpoint appears
        // absent.
        if (!string.Equals(_config["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase))
            return NotFound();

        // Any row that is not revoked counts as provisioned. Provision uses the same test to
        // refuse a second run.
        bool provisioned = await _db.DeviceTokens.AnyAsync(t => !t.IsRevoked);
        return Ok(new { provisioned });
    }

    /// SQLite-only bootstrap. Verifies the outlet's username/password against the central server
    /// (Identity's cookie login endpoint), then calls the regular `register-device` endpoint with the
    /// resulting cookie session, and persists the returned device token and server URL locally.
    [HttpPost("provision")]
    public async Task<IActionResult> Provision(ProvisionRequest request)
    {
        if (!string.Equals(_config["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase))
            return NotFound();

        // All three fields are required before any network call is made. Whitespace-only values
        // count as missing.
        if (string.IsNullOrWhiteSpace(request.CentralServerUrl)
            || string.IsNullOrWhiteSpace(request.UserName)
            || string.IsNullOrWhiteSpace(request.Password))
        {
            return BadRequest(new { error = "Server URL, username, and password are required." });
        }

        // Returns 409 rather than overwriting an existing token. A fresh provision therefore needs
        // every local token revoked or removed first.
        if (await _db.DeviceTokens.AnyAsync(t => !t.IsRevoked))
            return Conflict(new { error = "This instance is already provisioned." });

        // Auto-redirect is off so the login POST's 302 stays visible as the success signal. If
        // redirects were followed, a successful login and a re-rendered failed form would both end
        // as 200. The cookie container keeps the antiforgery cookie from the GET and the auth
        // cookie from the POST for later requests.
        using var handler = new System.Net.Http.HttpClientHandler
        {
            CookieContainer = new System.Net.CookieContainer(),
            AllowAutoRedirect = false,
        };
        // Adding a trailing slash makes the relative paths append to the base. Without it, a
        // server URL ending in /portal would have portal replaced by Account.
        using var client = new System.Net.Http.HttpClient(handler)
        {
            BaseAddress = new Uri(request.CentralServerUrl.TrimEnd('/') + "/"),
        };

        string loginHtml;
        try
        {
            // Only this first request has its transport errors turned into a 400. It fetches the
            // form so the antiforgery token and its paired cookie can be obtained.
            loginHtml = await client.GetStringAsync("Account/Login");
        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            return BadRequest(new { error = "Could not reach central server: " + ex.Message });
        }

        // Takes the value of the hidden __RequestVerificationToken input. The pattern requires the
        // name attribute to come before value within the same tag.
        var tokenMatch = System.Text.RegularExpressions.Regex.Match(
            loginHtml, @"name=""__RequestVerificationToken""[^>]*value=""([^""]*)""");
        if (!tokenMatch.Success)
            return BadRequest(new { error = "Unexpected response from central server login page." });

        // Field names must match what the central server's login form binds to. The token is sent
        // back together with the cookie captured by the GET.
        var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["UserName"] = request.UserName,
            ["Password"] = request.Password,
            ["__RequestVerificationToken"] = tokenMatch.Groups[1].Value,
        });

        // Only a 302 counts as a successful login. Any other status, including a 200 re-render, is
        // reported as bad credentials.
        var loginResponse = await client.PostAsync("Account/Login", form);
        if (loginResponse.StatusCode != System.Net.HttpStatusCode.Found
            && loginResponse.StatusCode != System.Net.HttpStatusCode.Redirect)
        {
            return BadRequest(new { error = "Login failed — check the outlet username and password." });
        }

        // Cookie from login is already captured by the handler's CookieContainer above.
        var registerResponse = await client.PostAsync("api/sync/register-device", content: null);
        // The central register-device answers 403 for accounts that are not outlet users. Any
        // non-success status ends provisioning here, before anything local is changed.
        if (!registerResponse.IsSuccessStatusCode)
        {
            return BadRequest(new { error =
                "Login succeeded, but this account can't register a device (not an Outlet User account?)." });
        }

        // Expects a JSON body with a deviceToken Guid, as produced by RegisterDevice. A missing
        // property or a non-Guid value throws rather than returning 400.
        var result = await registerResponse.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        var deviceTokenId = result.GetProperty("deviceToken").GetGuid();

        // Clears every local token, including revoked ones, so after the save the received token
        // is the only row. It is stored with just its Id; the outlet and group columns are left at
        // their defaults.
        _db.DeviceTokens.RemoveRange(_db.DeviceTokens);
        _db.DeviceTokens.Add(new DeviceToken { Id = deviceTokenId });

        // The local instance keeps a single SyncState row, created on first provisioning and
        // reused afterwards.
        var state = await _db.SyncStates.FirstOrDefaultAsync();
        if (state is null)
        {
            state = new SyncState();
            _db.SyncStates.Add(state);
        }
        // Stored without a trailing slash, whatever form the user typed it in.
        state.CentralServerUrl = request.CentralServerUrl.TrimEnd('/');

        // Token replacement and the server URL are saved together in one SaveChangesAsync call.
        await _db.SaveChangesAsync();
        return Ok(new { success = true });
    }

    /// Returns master data (items/brands/categories/outlet/group/users) for this outlet. `since`
    /// null => everything; otherwise only rows with UpdatedAtUtc newer than that marker, plus the
    /// items newly set for the outlet and the brands and categories of the items returned.
    [HttpGet("pull-master")]
    public async Task<IActionResult> PullMaster(DateTime? since)
    {
        var context = await ResolveOutletContextAsync();
        if (context is null)
            return Unauthorized();

        var outletId = context.OutletId;
        // With since omitted, MinValue makes every UpdatedAtUtc filter below pass, so the full
        // data set is returned.
        var sinceDate = since ?? DateTime.MinValue;

        // Captured before any query runs. A row changed while this request is running therefore
        // has a timestamp after ServerTimeUtc, and a later pull that uses this value as since
        // still picks it up.
        var serverTime = DateTime.UtcNow;

        var outlet = await _db.Outlets.FirstOrDefaultAsync(o => o.OutletID == outletId);
        var group = outlet is null ? null : await _db.Groups.FirstOrDefaultAsync(g => g.GroupID == outlet.GroupID);

        // Lists every item assigned to the outlet, whatever its timestamp. This set scopes items,
        // brands, categories and stock.
        var itemIds = await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Select(oi => oi.ItemID)
            .ToListAsync();

        // New or changed assignments since the marker. Their item ids force those items to be sent
        // even when the item rows themselves are older.
        var outletItems = await _db.OutletItems.Where(oi => oi.OutletID == outletId && oi.UpdatedAtUtc > sinceDate).ToListAsync();
        var newItemIds = outletItems.Select(oi => oi.ItemID).ToList();

        // For example, with since set to a Monday, an item last edited in January but assigned on
        // Tuesday is still returned, because its OutletItem row is newer than since.
        var items = await _db.Items
            .Where(i => itemIds.Contains(i.ItemID) && (i.UpdatedAtUtc > sinceDate || newItemIds.Contains(i.ItemID)))
            .ToListAsync();

        // Brand ids come from all assigned items, not just the returned ones, so only brands used
        // by this outlet can be sent.
        var brandIds = await _db.Items.Where(i => itemIds.Contains(i.ItemID)).Select(i => i.BrandID).Distinct().ToListAsync();
        var itemBrandIds = items.Select(i => i.BrandID).ToList();
        // A brand is sent if it changed or if any returned item points to it, so the client always
        // receives the parent of every item it gets.
        var brands = await _db.Brands.Where(b => brandIds.Contains(b.BrandID) && (b.UpdatedAtUtc > sinceDate || itemBrandIds.Contains(b.BrandID))).ToListAsync();

        // Brands without a category are skipped. The same rule as for brands then carries a
        // changed brand's category along with it.
        var categoryIds = await _db.Brands.Where(b => brandIds.Contains(b.BrandID) && b.CategoryID != null).Select(b => b.CategoryID!.Value).Distinct().ToListAsync();
        var brandCategoryIds = brands.Where(b => b.CategoryID != null).Select(b => b.CategoryID!.Value).ToList();
        var categories = await _db.Categories.Where(c => categoryIds.Contains(c.CategoryID) && (c.UpdatedAtUtc > sinceDate || brandCategoryIds.Contains(c.CategoryID))).ToListAsync();

        // Rates are filtered only by outlet and timestamp, not by the assigned item set.
        var retailRates = await _db.RetailRates.Where(r => r.OutletID == outletId && r.UpdatedAtUtc > sinceDate).ToListAsync();
        var wholesaleRates = await _db.WholesaleRates.Where(w => w.OutletID == outletId && w.UpdatedAtUtc > sinceDate).ToListAsync();

        // Copies the outlet's account rows, including PasswordHash, SecurityStamp and
        // ConcurrencyStamp. Null strings become empty, except Email and NormalizedEmail, which
        // stay nullable. There is no since filter, so every pull sends all of the outlet's users.
        var users = await _db.Users
            .Where(u => u.OutletID == outletId)
            .Select(u => new SyncUserDto
            {
                Id = u.Id,
                UserName = u.UserName ?? string.Empty,
                NormalizedUserName = u.NormalizedUserName ?? string.Empty,
                Email = u.Email,
                NormalizedEmail = u.NormalizedEmail,
                PasswordHash = u.PasswordHash ?? string.Empty,
                SecurityStamp = u.SecurityStamp ?? string.Empty,
                ConcurrencyStamp = u.ConcurrencyStamp ?? string.Empty,
                GroupID = u.GroupID,
                OutletID = u.OutletID,
                UserType = u.UserType,
                DisplayName = u.DisplayName,
                IsActive = u.IsActive,
            })
            .ToListAsync();

        // Current stock = latest DailySheet ClosingStock per item.
        var currentStock = await _db.DailySheets
            .Where(d => d.OutletID == outletId && itemIds.Contains(d.ItemID))
            .GroupBy(d => d.ItemID)
            .Select(g => g.OrderByDescending(d => d.EntryDate).First())
            .ToListAsync();

        // ServerTimeUtc is the marker a caller can pass as since next time. CurrentStock and Users
        // ignore since and are always complete.
        var response = new PullMasterResponse
        {
            ServerTimeUtc = serverTime,
            OutletID = outletId,
            Group = group is null ? null : new GroupDto { GroupID = group.GroupID, GroupName = group.GroupName },
            Outlet = outlet is null ? null : new OutletDto { OutletID = outlet.OutletID, GroupID = outlet.GroupID, OutletName = outlet.OutletName },
            Categories = categories.Select(c => new CategoryDto
            {
                CategoryID = c.CategoryID, CategoryName = c.CategoryName, UpdatedAtUtc = c.UpdatedAtUtc,
            }).ToList(),
            Brands = brands.Select(b => new BrandDto
            {
                BrandID = b.BrandID, CategoryID = b.CategoryID, BrandName = b.BrandName, IsActive = b.IsActive, UpdatedAtUtc = b.UpdatedAtUtc,
            }).ToList(),
            Items = items.Select(i => new ItemDto
            {
                ItemID = i.ItemID, BrandID = i.BrandID, BrandDescription = i.BrandDescription, BottleMl = i.BottleMl,
                InvoiceRate = i.InvoiceRate, AROED = i.AROED, KSBCLItemCode = i.KSBCLItemCode, MRP = i.MRP, UpdatedAtUtc = i.UpdatedAtUtc,
            }).ToList(),
            OutletItems = outletItems.Select(oi => new OutletItemDto
            {
                ID = oi.ID, ItemID = oi.ItemID, ItemPosition = oi.ItemPosition, UpdatedAtUtc = oi.UpdatedAtUtc,
            }).ToList(),
            RetailRates = retailRates.Select(r => new RetailRateDto
            {
                ID = r.ID, ItemID = r.ItemID, RetailRate = r.RetailRate, OpeningStock = r.OpeningStock, UpdatedAtUtc = r.UpdatedAtUtc,
            }).ToList(),
            WholesaleRates = wholesaleRates.Select(w => new WholesaleRateDto
            {
                ID = w.ID, ItemID = w.ItemID, WholesaleRate = w.WholesaleRate, UpdatedAtUtc = w.UpdatedAtUtc,
            }).ToList(),
            Users = users,
            CurrentStock = currentStock.Select(d => new CurrentStockDto
            {
                ItemID = d.ItemID, ClosingStock = d.ClosingStock, AsOfDate = d.EntryDate,
            }).ToList(),
        };

        return Ok(response);
    }

    /// Accepts offline-recorded rows. Last-write-wins at row level; per-row errors are
    /// reported in the response rather than failing the whole batch.
    [HttpPost("push-entries")]
    public async Task<IActionResult> PushEntries(PushEntriesRequest request)
    {
        var context = await ResolveOutletContextAsync();
        if (context is null)
            return Unauthorized();

        var outletId = context.OutletId;
        var groupId = context.GroupId;

        // An item can only be entered from this outlet if assigned to it.
        var validItemIds = (await _db.OutletItems
            .Where(oi => oi.OutletID == outletId)
            .Select(oi => oi.ItemID)
            .ToListAsync()).ToHashSet();

        // The object initializer awaits each upsert in turn, so the shared DbContext never runs
        // two operations at once. Each upsert only stages changes in the tracker.
        var response = new PushEntriesResponse
        {
            DailySheets = await UpsertDailySheetsAsync(request.DailySheets, outletId, groupId, validItemIds),
            Purchases = await UpsertPurchasesAsync(request.Purchases, outletId, groupId, validItemIds),
            CashEntries = await UpsertCashEntriesAsync(request.CashEntries, outletId, groupId),
            StockTransfers = await UpsertStockTransfersAsync(request.StockTransfers, outletId, groupId, validItemIds),
        };

        // Nothing from the batch is written until this single save. If it throws, none of the
        // staged rows are stored, even those reported as accepted.
        await _db.SaveChangesAsync();
        return Ok(response);
    }

    // Each Upsert* below queries by SyncId per row rather than batching up-front, so each row
    // is checked independently against what is already stored.
    private async Task<List<SyncRowResult>> UpsertDailySheetsAsync(
        List<DailySheetSyncDto> rows, int outletId, int groupId, HashSet<int> validItemIds)
    {
        // One result is produced per input row, in input order, keyed by the client's SyncId.
        var results = new List<SyncRowResult>();

        foreach (var row in rows)
        {
            // Rejected rows are reported and skipped without touching the database.
            if (!validItemIds.Contains(row.ItemID))
            {
                results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = false, Error = "Item not assigned to this outlet." });
                continue;
            }

            // The lookup searches all outlets by SyncId, not only the caller's, so ownership is
            // checked on the update path below.
            var existing = await _db.DailySheets.FirstOrDefaultAsync(d => d.SyncId == row.SyncId);
            if (existing is null)
            {
                // Outlet and group come from the resolved context, never from the row. EntryDate
                // is cut to midnight.
                _db.DailySheets.Add(new DailySheet
                {
                    SyncId = row.SyncId, GroupID = groupId, OutletID = outletId, ItemID = row.ItemID,
                    EntryDate = row.EntryDate.Date, OBStock = row.OBStock, PurchaseQty = row.PurchaseQty,
                    AddQty = row.AddQty, LessQty = row.LessQty, Total = row.Total,
                    WholesaleQty = row.WholesaleQty, WholeSaleAmount = row.WholeSaleAmount,
                    RetailSaleQty = row.RetailSaleQty, RetailSaleAmount = row.RetailSaleAmount,
                    RetailRate = row.RetailRate, PurchaseRate = row.PurchaseRate, AROED = row.AROED,
                    ClosingStock = row.ClosingStock, IsClosed = row.IsClosed,
                    IsSynced = true, UpdatedAtUtc = row.UpdatedAtUtc,
                });
            }
            else if (existing.OutletID == outletId && row.UpdatedAtUtc > existing.UpdatedAtUtc)
            {
                // Last-write-wins by UpdatedAtUtc.
                existing.OBStock = row.OBStock; existing.PurchaseQty = row.PurchaseQty; existing.AddQty = row.AddQty;
                existing.LessQty = row.LessQty; existing.Total = row.Total;
                existing.WholesaleQty = row.WholesaleQty; existing.WholeSaleAmount = row.WholeSaleAmount;
                existing.RetailSaleQty = row.RetailSaleQty; existing.RetailSaleAmount = row.RetailSaleAmount;
                existing.ClosingStock = row.ClosingStock; existing.IsClosed = row.IsClosed;
                existing.RetailRate = row.RetailRate; existing.PurchaseRate = row.PurchaseRate; existing.AROED = row.AROED;
                existing.UpdatedAtUtc = row.UpdatedAtUtc;
            }

            // A row counts as accepted even when nothing changed, for example when the stored copy
            // has an equal or newer UpdatedAtUtc or belongs to another outlet. ItemID and
            // EntryDate are never changed on update.
            results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = true });
        }

        return results;
    }

    /// <summary>
    /// Follows the same flow as daily sheets: item check, lookup by SyncId, insert or
    /// last-write-wins update, then an accepted result.
    /// </summary>
    private async Task<List<SyncRowResult>> UpsertPurchasesAsync(
        List<PurchaseSyncDto> rows, int outletId, int groupId, HashSet<int> validItemIds)
    {
        var results = new List<SyncRowResult>();

        foreach (var row in rows)
        {
            if (!validItemIds.Contains(row.ItemID))
            {
                results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = false, Error = "Item not assigned to this outlet." });
                continue;
            }

            // Lookup by SyncId only. An update also requires the stored row's outlet to match and
            // the incoming UpdatedAtUtc to be strictly newer.
            var existing = await _db.Purchases.FirstOrDefaultAsync(p => p.SyncId == row.SyncId);
            if (existing is null)
            {
                _db.Purchases.Add(new Purchase
                {
                    SyncId = row.SyncId, GroupID = groupId, OutletID = outletId, ItemID = row.ItemID,
                    PurchaseDate = row.PurchaseDate.Date, OBStock = row.OBStock, BoxQty = row.BoxQty,
                    BottlesQty = row.BottlesQty, InvoiceRate = row.InvoiceRate, Amount = row.Amount,
                    AROED = row.AROED, TCS = row.TCS, IsSynced = true, UpdatedAtUtc = row.UpdatedAtUtc,
                });
            }
            else if (existing.OutletID == outletId && row.UpdatedAtUtc > existing.UpdatedAtUtc)
            {
                // ItemID and PurchaseDate keep their stored values on update.
                existing.OBStock = row.OBStock; existing.BoxQty = row.BoxQty; existing.BottlesQty = row.BottlesQty;
                existing.InvoiceRate = row.InvoiceRate; existing.Amount = row.Amount; existing.AROED = row.AROED;
                existing.TCS = row.TCS; existing.UpdatedAtUtc = row.UpdatedAtUtc;
            }

            results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = true });
        }

        return results;
    }

    /// <summary>
    /// Cash rows carry no item, so the only rules are matching by SyncId and last-write-wins. No
    /// row is ever rejected.
    /// </summary>
    private async Task<List<SyncRowResult>> UpsertCashEntriesAsync(
        List<CashEntrySyncDto> rows, int outletId, int groupId)
    {
        var results = new List<SyncRowResult>();

        foreach (var row in rows)
        {
            // On update, EntryDate is left as stored. Only the amounts and remarks are replaced.
            var existing = await _db.CashEntries.FirstOrDefaultAsync(c => c.SyncId == row.SyncId);
            if (existing is null)
            {
                _db.CashEntries.Add(new CashEntry
                {
                    SyncId = row.SyncId, GroupID = groupId, OutletID = outletId, EntryDate = row.EntryDate.Date,
                    OpeningCash = row.OpeningCash, CashDeposited = row.CashDeposited, Expenses = row.Expenses,
                    ClosingCash = row.ClosingCash, Remarks = row.Remarks, IsSynced = true, UpdatedAtUtc = row.UpdatedAtUtc,
                });
            }
            else if (existing.OutletID == outletId && row.UpdatedAtUtc > existing.UpdatedAtUtc)
            {
                existing.OpeningCash = row.OpeningCash; existing.CashDeposited = row.CashDeposited;
                existing.Expenses = row.Expenses; existing.ClosingCash = row.ClosingCash;
                existing.Remarks = row.Remarks; existing.UpdatedAtUtc = row.UpdatedAtUtc;
            }

            results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = true });
        }

        return results;
    }

    /// <summary>
    /// Adds direction and related-outlet checks on top of the item check. Every failed check
    /// rejects the row before any lookup by SyncId.
    /// </summary>
    private async Task<List<SyncRowResult>> UpsertStockTransfersAsync(
        List<StockTransferSyncDto> rows, int outletId, int groupId, HashSet<int> validItemIds)
    {
        var results = new List<SyncRowResult>();

        foreach (var row in rows)
        {
            if (!validItemIds.Contains(row.ItemID))
            {
                results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = false, Error = "Item not assigned to this outlet." });
                continue;
            }
            // The comparison is case-sensitive, so only exactly In or Out passes.
            if (row.Direction != "In" && row.Direction != "Out")
            {
                results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = false, Error = "Invalid direction." });
                continue;
            }
            // A null RelatedOutletID passes. A set value must name a different outlet in the
            // caller's group, so the caller's own outlet is rejected.
            if (row.RelatedOutletID is int related && !await _db.Outlets.AnyAsync(o => o.OutletID == related && o.GroupID == groupId && o.OutletID != outletId))
            {
                results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = false, Error = "Other outlet not in this group." });
                continue;
            }

            // The same SyncId lookup and last-write-wins rule as the other upserts apply here.
            var existing = await _db.StockTransfers.FirstOrDefaultAsync(s => s.SyncId == row.SyncId);
            if (existing is null)
            {
                _db.StockTransfers.Add(new StockTransfer
                {
                    SyncId = row.SyncId, GroupID = groupId, OutletID = outletId, ItemID = row.ItemID,
                    TransferDate = row.TransferDate.Date, Direction = row.Direction, Qty = row.Qty,
                    RelatedOutletID = row.RelatedOutletID, Reason = row.Reason, CreatedAt = row.CreatedAt,
                    IsSynced = true, UpdatedAtUtc = row.UpdatedAtUtc,
                });
            }
            else if (existing.OutletID == outletId && row.UpdatedAtUtc > existing.UpdatedAtUtc)
            {
                // ItemID, TransferDate and CreatedAt keep their stored values. The direction and
                // the related outlet can change, and the checks above already apply to the new
                // values.
                existing.Direction = row.Direction; existing.Qty = row.Qty; existing.RelatedOutletID = row.RelatedOutletID;
                existing.Reason = row.Reason; existing.UpdatedAtUtc = row.UpdatedAtUtc;
            }

            results.Add(new SyncRowResult { SyncId = row.SyncId, Accepted = true });
        }

        return results;
    }

    /// <summary>
    /// Holds the outlet and group the caller acts for. Both push and pull take their scope only
    /// from this value, never from request data.
    /// </summary>
    private record OutletContext(int OutletId, int GroupId);
}
