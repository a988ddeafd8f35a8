using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.SystemMgmt;

/// <summary>
/// Binds the group form: a required name of up to 200 characters plus optional, length-capped
/// contact details, with the email checked for format.
/// </summary>
public class EditGroupViewModel
{
    public int GroupID { get; set; }

    [Required]
    [MaxLength(200)]
    [Display(Name = "Group Name")]
    public string GroupName { get; set; } = string.Empty;

    [MaxLength(200)]
    [Display(Name = "Contact Person")]
    public string? ContactPerson { get; set; } = string.Empty;

    /// <summary>
    /// EmailAddress and MaxLength both let null through, so a blank field that binds as null passes
    /// validation.
    /// </summary>
    [MaxLength(200)]
    [Display(Name = "Email")]
    [EmailAddress(ErrorMessage = "Invalid email address.")]
    public string? EmailID { get; set; } = string.Empty;

    [MaxLength(20)]
    [Display(Name = "WhatsApp No")]
    public string? WhatsAppNo { get; set; } = string.Empty;

    [MaxLength(200)]
    [Display(Name = "Place")]
    public string? Place { get; set; } = string.Empty;
}
