using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Operations;

/// <summary>
/// Holds a batch of purchase lines for one outlet on a single purchase date. Each row repeats
/// PurchaseViewModel's quantity and rate fields without that model's validation attributes.
/// </summary>
public class ImportPurchaseViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    public DateTime PurchaseDate { get; set; } = DateTime.Today;

    public List<ImportPurchaseRow> Rows { get; set; } = new();
}

public class ImportPurchaseRow
{
    public int ItemID { get; set; }

    public string ItemName { get; set; } = string.Empty;

    public decimal OBStock { get; set; }

    public decimal BoxQty { get; set; }

    public decimal BottlesQty { get; set; }

    public decimal InvoiceRate { get; set; }

    public decimal AROED { get; set; }

    public decimal TCS { get; set; }
}
