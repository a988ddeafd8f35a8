/*
 * Carries a per-item stock grid for one outlet and date. Each row holds opening, purchase, add,
 * less, wholesale and retail quantities plus a stored closing stock. IsClosed is a plain flag that
 * nothing here enforces.
 */
namespace Portal.Web.Models.Operations;

public class ClosingEntryViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    public DateTime EntryDate { get; set; } = DateTime.Today;

    public List<ClosingEntryRow> Rows { get; set; } = new();

    public bool IsClosed { get; set; }
}

public class ClosingEntryRow
{
    public string ItemName { get; set; } = string.Empty;

    public decimal OBStock { get; set; }

    public decimal PurchaseQty { get; set; }

    public decimal AddQty { get; set; }

    public decimal LessQty { get; set; }

    public decimal WholesaleQty { get; set; }

    public decimal RetailSaleQty { get; set; }

    public decimal ClosingStock { get; set; }
}
