/*
 * Runs a timed loop in the host that, each cycle, finds an unrevoked device token and a central
 * server address, pushes locally unsynced rows from four tables, then pulls master data, current
 * stock and users back into the local database. RunSyncCycleAsync owns one DI scope per cycle, the
 * HttpClient and the single SyncState row, and calls push strictly before pull.
 * PullMasterDataAsync saves at its own points, so the push's tracked IsSynced flags are written by
 * those saves rather than by the push itself. Users inserted by the pull are given the OutletUser
 * role only after the cycle's save succeeds. A failure in any step is recorded in SyncState and
 * logged, and the loop waits the configured interval before trying again.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Sync;

namespace Portal.Web.Services
{
    /// <summary>
    /// Outlet-side background sync: pushes new daily entries to the central
    /// server and pulls master data updates + current stock back.
    /// </summary>
    public class SyncBackgroundService : BackgroundService
    {
        /// <summary>
        /// Used to create a scope per cycle, so each cycle gets its own AppDbContext and
        /// UserManager, disposed when the cycle ends.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Read for Sync:IntervalSeconds and, as a fallback when SyncState has no address,
        /// Sync:CentralServerUrl.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ILogger<SyncBackgroundService> _logger;

        public SyncBackgroundService(
            IServiceScopeFactory scopeFactory,
            IHttpClientFactory httpClientFactory,
            IConfiguration config,
            ILogger<SyncBackgroundService> logger)
        {
            _scopeFactory = scopeFactory;
            _httpClientFactory = httpClientFactory;
            _config = config;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Read once before the loop, so the interval stays fixed until the host restarts; a
            // missing key gives 120 seconds.
            var intervalSeconds = _config.GetValue<int?>("Sync:IntervalSeconds") ?? 120;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Any exception is caught so one failed cycle never ends the service; a
                    // cancellation during shutdown lands here too and is logged, after which the
                    // delay and the loop condition end the method.
                    await RunSyncCycleAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Sync cycle failed");
                }

                try
                {
                    // Cancelling the delay on shutdown throws TaskCanceledException, which is
                    // swallowed so the while condition ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), stoppingToken);
                }
                catch (TaskCanceledException) { }
            }
        }

        /// <summary>
        /// Performs one push-then-pull pass and records its outcome in SyncState; returns quietly
        /// without contacting anyone when the device has no usable token or no central address.
        /// </summary>
        private async Task RunSyncCycleAsync(CancellationToken ct)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Takes the first non-revoked token with no ordering, so if several exist which one is
            // sent is not fixed; no match yields Guid.Empty.
            var deviceTokenId = await db.DeviceTokens
                .Where(t => !t.IsRevoked)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(ct);

            if (deviceTokenId == Guid.Empty)
            {
                // Not yet registered — nothing to do.
                return;
            }

            // Resolve central URL & since timestamp from sync_state.
            var state = await db.SyncStates.FirstOrDefaultAsync(ct);
            // A new SyncState is only tracked here; if the address check below returns early, it
            // is discarded with the scope and never stored.
            if (state == null)
            {
                state = new SyncState();
                db.SyncStates.Add(state);
            }

            // An address stored in SyncState takes precedence over the configured one.
            var central = state.CentralServerUrl ?? _config["Sync:CentralServerUrl"];
            if (string.IsNullOrWhiteSpace(central)) return;

            var client = _httpClientFactory.CreateClient();
            // Forcing a trailing slash makes the relative "api/sync/..." paths append to the base:
            // a base ending in /central becomes /central/, so requests go to
            // /central/api/sync/push-entries instead of replacing the central segment.
            client.BaseAddress = new Uri(central.TrimEnd('/') + "/");
            client.Timeout = TimeSpan.FromSeconds(30);
            // The token Id is sent as a header on every request this client makes, both push and
            // pull.
            client.DefaultRequestHeaders.Add("X-Device-Token", deviceTokenId.ToString());

            // PUSH first
            try
            {
                // LastPushUtc is set even when nothing was pending, since the push returns early
                // without a request in that case.
                await PushPendingEntriesAsync(db, client, ct);
                state.LastPushUtc = DateTime.UtcNow;

                // Because the pull saves partway through, the push's IsSynced flags and
                // LastPushUtc reach the database at the pull's first save, or in the catch block
                // if the pull throws before it.
                var newUserIds = await PullMasterDataAsync(db, client, state, ct);

                state.LastAttemptUtc = DateTime.UtcNow;
                state.LastError = null;
                // This save writes LastPullUtc, the stock and user changes, and clears any
                // previous error.
                await db.SaveChangesAsync(ct);

                // Newly created outlet users automatically get the OutletUser role.
                if (newUserIds.Count > 0)
                {
                    // Roles are added only after the save above, so each new user row already
                    // exists when the role link is made.
                    var userManager = scope.ServiceProvider
                        .GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<AppUser>>();

                    foreach (var uid in newUserIds)
                    {
                        // Re-checks membership before adding, so a user that already holds the
                        // role is left unchanged.
                        var newUser = await db.Users.FindAsync(new object[] { uid }, ct);
                        if (newUser != null && !await userManager.IsInRoleAsync(newUser, "OutletUser"))
                            await userManager.AddToRoleAsync(newUser, "OutletUser");
                    }
                }
                // Returns so the success path does not reach the second save below.
                return;
            }
            catch (Exception ex)
            {
                // LastPushUtc may already have been set on this path when the failure came from
                // the pull.
                state.LastAttemptUtc = DateTime.UtcNow;
                state.LastError = ex.Message;
                _logger.LogWarning(ex, "Sync push/pull failed");
            }

            // Also writes every change still tracked when the failure happened, such as partially
            // upserted master rows; if the failure came from a save, this save can throw again and
            // reach ExecuteAsync's catch.
            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Loads every unsynced row from four tables, sends them in one request, and flags the rows
        /// the server accepted; the flags are only tracked here and are saved later by the caller's
        /// context.
        /// </summary>
        private static async Task PushPendingEntriesAsync(AppDbContext db, HttpClient client, CancellationToken ct)
        {
            var pendingDailySheets = await db.DailySheets
                .Where(d => !d.IsSynced)
                .ToListAsync(ct);

            var pendingPurchases = await db.Purchases
                .Where(p => !p.IsSynced)
                .ToListAsync(ct);

            var pendingCashEntries = await db.CashEntries
                .Where(c => !c.IsSynced)
                .ToListAsync(ct);

            var pendingStockTransfers = await db.StockTransfers
                .Where(s => !s.IsSynced)
                .ToListAsync(ct);

            // With nothing pending no HTTP call is made.
            if (pendingDailySheets.Count == 0 && pendingPurchases.Count == 0 &&
                pendingCashEntries.Count == 0 && pendingStockTransfers.Count == 0)
                return;

            // Each entity is copied field by field into its DTO, carrying its SyncId so the
            // response can be matched back.
            var req = new PushEntriesRequest
            {
                DailySheets = pendingDailySheets.Select(d => new DailySheetSyncDto
                {
                    SyncId = d.SyncId,
                    ItemID = d.ItemID,
                    EntryDate = d.EntryDate,
                    OBStock = d.OBStock,
                    PurchaseQty = d.PurchaseQty,
                    AddQty = d.AddQty,
                    LessQty = d.LessQty,
                    Total = d.Total,
                    WholesaleQty = d.WholesaleQty,
                    WholeSaleAmount = d.WholeSaleAmount,
                    RetailSaleQty = d.RetailSaleQty,
                    RetailSaleAmount = d.RetailSaleAmount,
                    RetailRate = d.RetailRate,
                    PurchaseRate = d.PurchaseRate,
                    AROED = d.AROED,
                    ClosingStock = d.ClosingStock,
                    IsClosed = d.IsClosed,
                    UpdatedAtUtc = d.UpdatedAtUtc
                }).ToList(),

                Purchases = pendingPurchases.Select(p => new PurchaseSyncDto
                {
                    SyncId = p.SyncId,
                    ItemID = p.ItemID,
                    PurchaseDate = p.PurchaseDate,
                    OBStock = p.OBStock,
                    BoxQty = p.BoxQty,
                    BottlesQty = p.BottlesQty,
                    InvoiceRate = p.InvoiceRate,
                    Amount = p.Amount,
                    AROED = p.AROED,
                    TCS = p.TCS,
                    UpdatedAtUtc = p.UpdatedAtUtc
                }).ToList(),

                CashEntries = pendingCashEntries.Select(c => new CashEntrySyncDto
                {
                    SyncId = c.SyncId,
                    EntryDate = c.EntryDate,
                    OpeningCash = c.OpeningCash,
                    CashDeposited = c.CashDeposited,
                    Expenses = c.Expenses,
                    ClosingCash = c.ClosingCash,
                    Remarks = c.Remarks,
                    UpdatedAtUtc = c.UpdatedAtUtc
                }).ToList(),

                StockTransfers = pendingStockTransfers.Select(s => new StockTransferSyncDto
                {
                    SyncId = s.SyncId,
                    ItemID = s.ItemID,
                    TransferDate = s.TransferDate,
                    Direction = s.Direction,
                    Qty = s.Qty,
                    RelatedOutletID = s.RelatedOutletID,
                    Reason = s.Reason,
                    CreatedAt = s.CreatedAt,
                    UpdatedAtUtc = s.UpdatedAtUtc
                }).ToList()
            };

            var resp = await client.PostAsJsonAsync("api/sync/push-entries", req, ct);
            // A non-success status throws, leaving every row unflagged so all of them are sent
            // again next cycle.
            resp.EnsureSuccessStatusCode();
            // A null body is replaced by a default PushEntriesResponse.
            var result = await resp.Content.ReadFromJsonAsync<PushEntriesResponse>(ct) ?? new PushEntriesResponse();

            // Rows the server rejected or did not mention stay unsynced and are re-sent next
            // cycle.
            MarkAccepted(result.DailySheets, pendingDailySheets, d => d.SyncId, d => d.IsSynced = true);
            MarkAccepted(result.Purchases, pendingPurchases, p => p.SyncId, p => p.IsSynced = true);
            MarkAccepted(result.CashEntries, pendingCashEntries, c => c.SyncId, c => c.IsSynced = true);
            MarkAccepted(result.StockTransfers, pendingStockTransfers, s => s.SyncId, s => s.IsSynced = true);
        }

        /// <summary>
        /// Builds a set of the SyncIds marked Accepted and flags each row whose key is in it; for
        /// results {A accepted, B rejected} and rows A, B, C only A is flagged, and duplicate ids
        /// in results collapse in the set.
        /// </summary>
        private static void MarkAccepted<T>(List<SyncRowResult> results, List<T> rows, Func<T, Guid> keySelector, Action<T> markSynced)
        {
            var acceptedIds = results.Where(r => r.Accepted).Select(r => r.SyncId).ToHashSet();
            foreach (var row in rows)
            {
                if (acceptedIds.Contains(keySelector(row)))
                    markSynced(row);
            }
        }

        /// <summary>
        /// Requests changes since the last pull, upserts group and outlet and saves, upserts
        /// categories, brands, items, outlet items and both rate tables and saves again, then
        /// applies current stock and users; returns the Ids of users it inserted.
        /// </summary>
        private static async Task<List<string>> PullMasterDataAsync(
            AppDbContext db, HttpClient client, SyncState state, CancellationToken ct)
        {
            var newUserIds = new List<string>();

            // The first pull sends DateTime.MinValue, which the "o" format renders as
            // 0001-01-01T00:00:00.0000000; escaping is needed because the colons are not allowed
            // raw in a query value.
            var since = (state.LastPullUtc ?? DateTime.MinValue).ToString("o");
            var pull = await client.GetFromJsonAsync<PullMasterResponse>(
                $"api/sync/pull-master?since={Uri.EscapeDataString(since)}", ct);

            // A null payload changes nothing, including LastPullUtc, so the next cycle asks for
            // the same window again.
            if (pull == null) return newUserIds;

            // Upsert master tables. Central is authoritative for all master data.

            // Group
            if (pull.Group != null)
            {
                // FindAsync checks tracked entities before the database, then each record is
                // either inserted or overwritten field by field.
                var g = await db.Groups.FindAsync(new object[] { pull.Group.GroupID }, ct);
                if (g == null)
                    db.Groups.Add(new GroupMaster { GroupID = pull.Group.GroupID, GroupName = pull.Group.GroupName });
                else
                    g.GroupName = pull.Group.GroupName;
            }

            // Outlet
            if (pull.Outlet != null)
            {
                var o = await db.Outlets.FindAsync(new object[] { pull.Outlet.OutletID }, ct);
                if (o == null)
                    db.Outlets.Add(new OutletMaster
                    {
                        OutletID = pull.Outlet.OutletID,
                        GroupID = pull.Outlet.GroupID,
                        OutletName = pull.Outlet.OutletName
                    });
                else
                {
                    o.GroupID = pull.Outlet.GroupID;
                    o.OutletName = pull.Outlet.OutletName;
                }
            }
            // Writes group and outlet before the dependent tables, together with the push flags
            // and LastPushUtc tracked by the caller.
            await db.SaveChangesAsync(ct);

            foreach (var c in pull.Categories)
            {
                var cat = await db.Categories.FindAsync(new object[] { c.CategoryID }, ct);
                if (cat == null)
                    db.Categories.Add(new CategoryMaster
                    {
                        CategoryID = c.CategoryID,
                        CategoryName = c.CategoryName,
                        UpdatedAtUtc = c.UpdatedAtUtc
                    });
                else
                {
                    cat.CategoryName = c.CategoryName;
                    cat.UpdatedAtUtc = c.UpdatedAtUtc;
                }
            }

            foreach (var b in pull.Brands)
            {
                var brand = await db.Brands.FindAsync(new object[] { b.BrandID }, ct);
                if (brand == null)
                    db.Brands.Add(new BrandMaster
                    {
                        BrandID = b.BrandID,
                        CategoryID = b.CategoryID,
                        BrandName = b.BrandName,
                        IsActive = b.IsActive,
                        UpdatedAtUtc = b.UpdatedAtUtc
                    });
                else
                {
                    brand.CategoryID = b.CategoryID;
                    brand.BrandName = b.BrandName;
                    brand.IsActive = b.IsActive;
                    brand.UpdatedAtUtc = b.UpdatedAtUtc;
                }
            }

            foreach (var i in pull.Items)
            {
                var item = await db.Items.FindAsync(new object[] { i.ItemID }, ct);
                if (item == null)
                    db.Items.Add(new ItemMaster
                    {
                        ItemID = i.ItemID,
                        BrandID = i.BrandID,
                        BrandDescription = i.BrandDescription,
                        BottleMl = i.BottleMl,
                        InvoiceRate = i.InvoiceRate,
                        AROED = i.AROED,
                        KSBCLItemCode = i.KSBCLItemCode,
                        MRP = i.MRP,
                        UpdatedAtUtc = i.UpdatedAtUtc
                    });
                else
                {
                    item.BrandID = i.BrandID;
                    item.BrandDescription = i.BrandDescription;
                    item.BottleMl = i.BottleMl;
                    item.InvoiceRate = i.InvoiceRate;
                    item.AROED = i.AROED;
                    item.KSBCLItemCode = i.KSBCLItemCode;
                    item.MRP = i.MRP;
                    item.UpdatedAtUtc = i.UpdatedAtUtc;
                }
            }

            foreach (var oiDto in pull.OutletItems)
            {
                // Existing outlet items only get position and timestamp updated; new ones take
                // OutletID from the payload's top-level OutletID, not from the DTO.
                var oi = await db.OutletItems.FindAsync(new object[] { oiDto.ID }, ct);
                if (oi == null)
                    db.OutletItems.Add(new OutletItemMaster
                    {
                        ID = oiDto.ID,
                        OutletID = pull.OutletID,
                        ItemID = oiDto.ItemID,
                        ItemPosition = oiDto.ItemPosition,
                        UpdatedAtUtc = oiDto.UpdatedAtUtc
                    });
                else
                {
                    oi.ItemPosition = oiDto.ItemPosition;
                    oi.UpdatedAtUtc = oiDto.UpdatedAtUtc;
                }
            }

            foreach (var rrDto in pull.RetailRates)
            {
                // Existing retail rates only get rate, opening stock and timestamp updated; new
                // rows take OutletID from the payload's top-level OutletID.
                var rr = await db.RetailRates.FindAsync(new object[] { rrDto.ID }, ct);
                if (rr == null)
                    db.RetailRates.Add(new RetailRateMaster
                    {
                        ID = rrDto.ID,
                        OutletID = pull.OutletID,
                        ItemID = rrDto.ItemID,
                        RetailRate = rrDto.RetailRate,
                        OpeningStock = rrDto.OpeningStock,
                        UpdatedAtUtc = rrDto.UpdatedAtUtc
                    });
                else
                {
                    rr.RetailRate = rrDto.RetailRate;
                    rr.OpeningStock = rrDto.OpeningStock;
                    rr.UpdatedAtUtc = rrDto.UpdatedAtUtc;
                }
            }

            foreach (var wrDto in pull.WholesaleRates)
            {
                // Existing wholesale rates only get rate and timestamp updated; new rows take
                // OutletID from the payload's top-level OutletID.
                var wr = await db.WholesaleRates.FindAsync(new object[] { wrDto.ID }, ct);
                if (wr == null)
                    db.WholesaleRates.Add(new WholesaleRateMaster
                    {
                        ID = wrDto.ID,
                        OutletID = pull.OutletID,
                        ItemID = wrDto.ItemID,
                        WholesaleRate = wrDto.WholesaleRate,
                        UpdatedAtUtc = wrDto.UpdatedAtUtc
                    });
                else
                {
                    wr.WholesaleRate = wrDto.WholesaleRate;
                    wr.UpdatedAtUtc = wrDto.UpdatedAtUtc;
                }
            }

            // This save is needed because the stock step below queries the database by outlet and
            // item, which would not see retail rates that were only added and not yet saved.
            await db.SaveChangesAsync(ct);

            // Update OpeningStock on retail rates from central's current stock
            foreach (var cs in pull.CurrentStock)
            {
                // Matches by outlet and item rather than by ID; when no rate row exists, one is
                // created with rate 0 to hold the stock figure.
                var rr = await db.RetailRates.FirstOrDefaultAsync(
                    r => r.OutletID == pull.OutletID && r.ItemID == cs.ItemID, ct);
                if (rr == null)
                {
                    db.RetailRates.Add(new RetailRateMaster
                    {
                        OutletID = pull.OutletID,
                        ItemID = cs.ItemID,
                        RetailRate = 0,
                        OpeningStock = cs.ClosingStock,
                        UpdatedAtUtc = cs.AsOfDate
                    });
                }
                else
                {
                    // Overrides the opening stock just taken from the rates payload: if the rate
                    // DTO said 10 and current stock says 7, the row ends at 7.
                    rr.OpeningStock = cs.ClosingStock;
                }
            }

            // Upsert users
            foreach (var u in pull.Users)
            {
                // New users copy the password hash and stamps, so the same credentials sign in
                // locally.
                var existing = await db.Users.FindAsync(new object[] { u.Id }, ct);
                if (existing == null)
                {
                    db.Users.Add(new AppUser
                    {
                        Id = u.Id,
                        UserName = u.UserName,
                        NormalizedUserName = u.NormalizedUserName,
                        Email = u.Email,
                        NormalizedEmail = u.NormalizedEmail,
                        PasswordHash = u.PasswordHash,
                        SecurityStamp = u.SecurityStamp,
                        ConcurrencyStamp = u.ConcurrencyStamp,
                        GroupID = u.GroupID,
                        OutletID = u.OutletID,
                        UserType = u.UserType,
                        DisplayName = u.DisplayName,
                        IsActive = u.IsActive
                    });
                    // Only inserted users are returned, for the caller's role assignment.
                    newUserIds.Add(u.Id);
                }
                else
                {
                    // Central is authoritative for password + active state.
                    existing.PasswordHash = u.PasswordHash;
                    // Only these four fields are updated on existing users; user name, email,
                    // group, outlet and type stay as stored.
                    existing.SecurityStamp = u.SecurityStamp;
                    existing.IsActive = u.IsActive;
                    existing.DisplayName = u.DisplayName;
                }
            }

            // The next since value comes from the server's clock rather than this machine's; it is
            // saved by the caller's final save.
            state.LastPullUtc = pull.ServerTimeUtc;
            return newUserIds;
        }
    }
}
