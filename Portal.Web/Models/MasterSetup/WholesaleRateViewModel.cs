/*
 * Binds the wholesale rate form: the group, outlet and item picked from lists, and the decimal
 * rate stored for that outlet and item.
 */
using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.MasterSetup;

/// <summary>Wholesale rate page: one rate per outlet and item.</summary>
public class WholesaleRateViewModel
{
    [Required]
    [Display(Name = "Select Group")]
    public int GroupID { get; set; }

    [Required]
    [Display(Name = "Select Outlet")]
    public int OutletID { get; set; }

    [Required]
    [Display(Name = "Item")]
    public int ItemID { get; set; }

    [Display(Name = "Wholesale Rate")]
    public decimal WholesaleRateValue { get; set; }
}
