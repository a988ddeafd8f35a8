/*
 * Holds one stock and sales row per outlet, item and date, covering opening, purchased, adjusted,
 * sold and closing quantities with their rates, plus IsClosed and IsSynced flags.
 */
using System;

namespace Portal.Domain.Entities;

public class DailySheet
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public int ItemID { get; set; }

    public DateTime EntryDate { get; set; }

    public decimal OBStock { get; set; }
    public decimal PurchaseQty { get; set; }
    public decimal AddQty { get; set; }
    public decimal LessQty { get; set; }
    /// <summary>
    /// Total and ClosingStock are plain stored values, and nothing here computes them from OBStock,
    /// PurchaseQty, AddQty, LessQty or the sale quantities, so whoever writes the row must keep
    /// them consistent.
    /// </summary>
    public decimal Total { get; set; }
    public decimal WholesaleQty { get; set; }
    public decimal WholeSaleAmount { get; set; }
    public decimal RetailSaleQty { get; set; }
    public decimal RetailSaleAmount { get; set; }
    public decimal RetailRate { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal AROED { get; set; }
    public decimal ClosingStock { get; set; }
    public bool IsClosed { get; set; }
    public bool IsSynced { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }

    public ItemMaster? Item { get; set; }
}
