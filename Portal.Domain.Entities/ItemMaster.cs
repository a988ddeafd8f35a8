/*
 * Describes one sellable item under a brand, with bottle size, base rates and MRP, and links to
 * the per-outlet position, rate, sheet, purchase and transfer records that reference it.
 */
using System;
using System.Collections.Generic;

namespace Portal.Domain.Entities;

public class ItemMaster
{
    public int ItemID { get; set; }

    public int BrandID { get; set; }
    public string BrandDescription { get; set; } = string.Empty;
    public string KSBCLItemCode { get; set; } = string.Empty;
    public int BottleMl { get; set; }
    /// <summary>
    /// Purchase and DailySheet rows keep their own rate and AROED properties, so changing these
    /// item-level values leaves those rows' figures as they were recorded.
    /// </summary>
    public decimal InvoiceRate { get; set; }
    public decimal AROED { get; set; }
    public decimal MRP { get; set; }

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public BrandMaster? Brand { get; set; }

    public ICollection<OutletItemMaster> OutletItems { get; set; } = [];

    public ICollection<RetailRateMaster> RetailRates { get; set; } = [];

    public ICollection<WholesaleRateMaster> WholesaleRates { get; set; } = [];

    public ICollection<DailySheet> DailySheets { get; set; } = [];

    public ICollection<Purchase> Purchases { get; set; } = [];

    public ICollection<StockTransfer> StockTransfers { get; set; } = [];
}
