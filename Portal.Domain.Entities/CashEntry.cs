/*
 * Records one outlet's cash figures for a date, with a SyncId Guid generated for each new instance
 * and an IsSynced flag that starts false.
 */
using System;

namespace Portal.Domain.Entities;

public class CashEntry
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public DateTime EntryDate { get; set; }
    public decimal OpeningCash { get; set; }
    public decimal CashDeposited { get; set; }
    public decimal Expenses { get; set; }
    /// <summary>
    /// ClosingCash is stored as given, and nothing here derives it from the other three amounts.
    /// </summary>
    public decimal ClosingCash { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public bool IsSynced { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }
}
