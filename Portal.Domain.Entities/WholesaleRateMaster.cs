/*
 * Holds the wholesale rate that one outlet uses for one item, scoped also by GroupID, with
 * UpdatedAtUtc stamped at construction.
 */
using System;

namespace Portal.Domain.Entities;

public class WholesaleRateMaster
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public int ItemID { get; set; }
    public decimal WholesaleRate { get; set; }

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }

    public ItemMaster? Item { get; set; }
}
