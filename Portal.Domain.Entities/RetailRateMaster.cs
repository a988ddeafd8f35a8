/*
 * Holds the retail rate and opening stock that one outlet uses for one item, scoped also by
 * GroupID.
 */
using System;

namespace Portal.Domain.Entities;

public class RetailRateMaster
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public int ItemID { get; set; }
    public decimal RetailRate { get; set; }
    public decimal OpeningStock { get; set; }

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }

    public ItemMaster? Item { get; set; }
}
