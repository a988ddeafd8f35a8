using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Operations;

/// <summary>
/// Binds one stock movement for an item at an outlet. Direction starts as "In", and RelatedOutletID
/// stays null when no counterpart outlet is picked.
/// </summary>
public class StockTransferViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    [Required]
    [Display(Name = "Select Item")]
    public int ItemID { get; set; }

    public DateTime TransferDate { get; set; } = DateTime.Today;

    [Required]
    public string Direction { get; set; } = "In";

    [Required]
    public decimal Qty { get; set; }

    public string Reason { get; set; } = string.Empty;

    [Display(Name = "Related Outlet (optional)")]
    public int? RelatedOutletID { get; set; }
}
