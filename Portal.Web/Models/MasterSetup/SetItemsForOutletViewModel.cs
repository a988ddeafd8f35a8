using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.MasterSetup;

/// <summary>Outlet items page: the ticked items of one brand, with rate and opening stock.</summary>
public class SetItemsForOutletViewModel
{
    [Required]
    [Display(Name = "Select Group")]
    public int GroupID { get; set; }

    [Required]
    [Display(Name = "Select Outlet")]
    public int OutletID { get; set; }

    [Display(Name = "Brand")]
    public int? BrandID { get; set; }

    public List<OutletItemRow> Items { get; set; } = new();
}

/// <summary>
/// One item of the chosen brand; only ticked rows are assigned.
/// </summary>
public class OutletItemRow
{
    public bool IsSelected { get; set; }

    public int ItemID { get; set; }

    [Display(Name = "Retail Rate")]
    public decimal RetailRate { get; set; }

    [Display(Name = "Opening Stock")]
    public decimal OpeningStock { get; set; }
}
