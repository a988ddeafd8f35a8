/*
 * Describes one shop under a group, with contact, registration and code text and a stored KSBCL
 * login password, and acts as the parent of its item positions, rates, daily sheets, purchases,
 * cash entries and transfers.
 */
using System.Collections.Generic;

namespace Portal.Domain.Entities;

public class OutletMaster
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    public string OutletName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string GSTIN { get; set; } = string.Empty;
    public string Place { get; set; } = string.Empty;
    public string RegNumber { get; set; } = string.Empty;
    public string ContactNos { get; set; } = string.Empty;
    public string RetailerCode { get; set; } = string.Empty;
    public string KSBCLLoginPassword { get; set; } = string.Empty;
    /// <summary>
    /// A new outlet is active unless set otherwise, and every text field above starts as an empty
    /// string rather than null.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public GroupMaster? Group { get; set; }

    public ICollection<OutletItemMaster> OutletItems { get; set; } = [];

    public ICollection<RetailRateMaster> RetailRates { get; set; } = [];

    public ICollection<WholesaleRateMaster> WholesaleRates { get; set; } = [];

    public ICollection<DailySheet> DailySheets { get; set; } = [];

    public ICollection<Purchase> Purchases { get; set; } = [];

    public ICollection<CashEntry> CashEntries { get; set; } = [];

    public ICollection<StockTransfer> StockTransfers { get; set; } = [];
}
