/*
 * Records one item bought into an outlet on a date, in boxes and bottles, with rate, amount, AROED
 * and TCS figures and the same SyncId and IsSynced pair as the other transaction rows.
 */
using System;

namespace Portal.Domain.Entities;

public class Purchase
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public int ItemID { get; set; }

    public DateTime PurchaseDate { get; set; }
    public decimal OBStock { get; set; }
    public decimal BoxQty { get; set; }
    public decimal BottlesQty { get; set; }
    public decimal InvoiceRate { get; set; }
    /// <summary>
    /// Stored as supplied; nothing here multiplies a quantity by InvoiceRate.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal AROED { get; set; }
    public decimal TCS { get; set; }
    public bool IsSynced { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }

    public ItemMaster? Item { get; set; }
}
