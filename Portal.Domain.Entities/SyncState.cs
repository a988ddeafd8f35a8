/*
 * Keeps the central server URL, the last pull, push and attempt times (null until set) and the
 * last error text.
 */
using System;

namespace Portal.Domain.Entities;

public class SyncState
{
    public int ID { get; set; }
    public string CentralServerUrl { get; set; }
    public DateTime? LastPullUtc { get; set; }
    public DateTime? LastPushUtc { get; set; }
    public DateTime? LastAttemptUtc { get; set; }
    public string? LastError { get; set; }
}
