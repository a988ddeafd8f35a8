/*
 * Writes one activity log row per call through the request's scoped database context.
 */
using Portal.Application.Interfaces;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;

namespace Portal.Web.Services;

/// <summary>
/// Stores each logged action as an ActivityLog row.
/// </summary>
public class ActivityLogService(AppDbContext db) : IActivityLogService
{
    public async Task LogAsync(string entityType, string action, string description, string performedBy)
    {
        db.ActivityLogs.Add(new ActivityLog
        {
            EntityType = entityType,
            Action = action,
            Description = description,
            PerformedBy = performedBy
        });
        // Saves at once; any other pending changes tracked by the same context are saved with it.
        await db.SaveChangesAsync();
    }
}
