using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.SystemMgmt;

/// <summary>
/// Binds the outlet form. It requires a group, a name, an address and a place, and allows optional
/// registration, tax, contact and portal login fields.
/// </summary>
public class EditOutletViewModel
{
    public int OutletID { get; set; }

    [Required]
    [Display(Name = "Select Group")]
    public int GroupID { get; set; }

    [Required]
    [MaxLength(200)]
    [Display(Name = "Outlet Name")]
    public string OutletName { get; set; } = string.Empty;

    [Required]
    [MaxLength(500)]
    public string Address { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string Place { get; set; } = string.Empty;

    [MaxLength(100)]
    [Display(Name = "Reg No")]
    public string? RegNumber { get; set; }

    /// <summary>
    /// Expects 15 characters: two digits, five capitals, four digits, a capital, a 1–9 digit or
    /// capital, a literal Z, then a digit or capital. A null or empty value skips the check.
    /// </summary>
    [RegularExpression(
        @"^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z]{1}[1-9A-Z]{1}Z[0-9A-Z]{1}$",
        ErrorMessage = "Invalid GSTIN format (15 characters).")]
    public string? GSTIN { get; set; }

    /// <summary>
    /// Unlike the neighbouring fields, this one has no length cap.
    /// </summary>
    [Display(Name = "Phone Nos")]
    public string? PhoneNos { get; set; }

    [MaxLength(100)]
    [Display(Name = "Retailer Code")]
    public string? RetailerCode { get; set; }

    /// <summary>
    /// DataType.Password only changes how the field is rendered and adds no validation.
    /// </summary>
    [MaxLength(200)]
    [Display(Name = "KSBCL Login Password")]
    [DataType(DataType.Password)]
    public string? KSBCLLoginPassword { get; set; }
}
