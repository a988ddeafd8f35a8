/*
 * Assigns one item a position in one outlet's list, carrying GroupID alongside the outlet and item
 * links.
 */
using System;

namespace Portal.Domain.Entities;

public class OutletItemMaster
{
    public int ID { get; set; }

    public int GroupID { get; set; }

    public int OutletID { get; set; }

    public int ItemID { get; set; }
    public int ItemPosition { get; set; }

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public OutletMaster? Outlet { get; set; }

    public ItemMaster? Item { get; set; }
}
