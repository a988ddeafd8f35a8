/*
 * Binds the daily sheet for one outlet and date, with one row per item giving the quantities moved
 * in and out and the rates that price them. Each row also keeps its own ID, ItemID and EntryDate.
 * Rows have no closing stock or amount fields.
 */
namespace Portal.Web.Models.Operations;

public class DailySheetViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    public DateTime EntryDate { get; set; } = DateTime.Today;

    public List<DailySheetRow> Rows { get; set; } = new();
}

public class DailySheetRow
{
    public int ID { get; set; }

    public int ItemID { get; set; }

    public string ItemName { get; set; } = string.Empty;

    public DateTime EntryDate { get; set; }

    public decimal OBStock { get; set; }

    public decimal PurchaseQty { get; set; }

    public decimal AddQty { get; set; }

    public decimal LessQty { get; set; }

    public decimal WholesaleQty { get; set; }

    public decimal WholesaleRate { get; set; }

    public decimal RetailSaleQty { get; set; }

    public decimal RetailRate { get; set; }

    public decimal PurchaseRate { get; set; }

    public decimal AROED { get; set; }
}
