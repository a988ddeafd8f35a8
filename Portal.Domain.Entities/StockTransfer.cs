/*
 * Records a quantity of one item moved in or out of an outlet on a date, with an optional
 * RelatedOutletID for the other outlet involved.
 */
using System;

namespace Portal.Domain.Entities;

public class StockTransfer
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public int ItemID { get; set; }

    public DateTime TransferDate { get; set; }
    /// <summary>
    /// Free text that defaults to empty; no fixed set of values is enforced here.
    /// </summary>
    public string Direction { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int? RelatedOutletID { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool IsSynced { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }

    public ItemMaster? Item { get; set; }
}
