using System;

namespace Portal.Domain.Entities;

/// <summary>
/// One recorded user action, shown as recent activity on the dashboard.
/// </summary>
public class ActivityLog
{
    public int ID { get; set; }

    public string EntityType { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PerformedBy { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
