using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Operations;

/// <summary>
/// Binds a single purchase for one item at an outlet on a date. Quantity is split into boxes and
/// loose bottles, and the entry carries the invoice rate, AROED and TCS.
/// </summary>
public class PurchaseViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    [Required]
    [Display(Name = "Select Item")]
    public int ItemID { get; set; }

    public DateTime PurchaseDate { get; set; } = DateTime.Today;

    public decimal OBStock { get; set; }

    [Display(Name = "Box Qty")]
    public decimal BoxQty { get; set; }

    [Display(Name = "Bottles Qty")]
    public decimal BottlesQty { get; set; }

    [Required]
    [Display(Name = "Invoice Rate")]
    public decimal InvoiceRate { get; set; }

    public decimal AROED { get; set; }

    public decimal TCS { get; set; }
}
