/*
 * Serves a JSON sync summary to any signed-in user at api/sync-status. Outside Sqlite offline mode
 * it returns only isOfflineMode false. In offline mode it adds the timestamps and last error from
 * the first sync state row, or nulls if there is none, plus the number of unsynced records.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Infrastructure.Data;

namespace Portal.Web.Controllers;

[ApiController]
[Route("api/sync-status")]
[Authorize]
public class SyncStatusController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly IConfiguration _config;

    public SyncStatusController(AppDbContext db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var isOfflineMode = string.Equals(_config["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase);

        if (!isOfflineMode)
        {
            return Ok(new { isOfflineMode = false });
        }

        var state = await _db.SyncStates.FirstOrDefaultAsync();
        // The total is the sum of four separate CountAsync queries, run one after another, over
        // rows whose IsSynced is false.
        var pending =
            await _db.DailySheets.CountAsync(d => !d.IsSynced) +
            await _db.Purchases.CountAsync(p => !p.IsSynced) +
            await _db.CashEntries.CountAsync(c => !c.IsSynced) +
            await _db.StockTransfers.CountAsync(s => !s.IsSynced);

        return Ok(new
        {
            isOfflineMode = true,
            lastPullUtc = state?.LastPullUtc,
            lastPushUtc = state?.LastPushUtc,
            lastAttemptUtc = state?.LastAttemptUtc,
            lastError = state?.LastError,
            unsynced = pending
        });
    }
}
