using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Operations;

/// <summary>
/// Binds the wholesale grid for one outlet and date. Its rows repeat the daily sheet's per-item
/// quantities and rates, with WholesaleQty and WholesaleRate placed last.
/// </summary>
public class WholesaleEntryViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    public DateTime EntryDate { get; set; } = DateTime.Today;

    public List<WholesaleEntryRow> Rows { get; set; } = new();

    /// <summary>
    /// Only a flag here: nothing in this model blocks changes to Rows when it is true.
    /// </summary>
    public bool IsClosed { get; set; }
}

public class WholesaleEntryRow
{
    public int ID { get; set; }

    public int ItemID { get; set; }

    public string ItemName { get; set; } = string.Empty;

    public decimal OBStock { get; set; }

    public decimal PurchaseQty { get; set; }

    public decimal AddQty { get; set; }

    public decimal LessQty { get; set; }

    public decimal RetailSaleQty { get; set; }

    public decimal RetailRate { get; set; }

    public decimal PurchaseRate { get; set; }

    public decimal AROED { get; set; }

    public decimal WholesaleQty { get; set; }

    public decimal WholesaleRate { get; set; }
}
