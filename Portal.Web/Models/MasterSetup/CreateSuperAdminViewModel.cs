/*
 * Binds the form that creates a group together with its first administrator account; the
 * annotations set the required fields, length limits and labels.
 */
using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.MasterSetup;

/// <summary>Super Admin page: a new group and its first admin user.</summary>
public class CreateSuperAdminViewModel
{
    [Required]
    [MaxLength(200)]
    [Display(Name = "Group Name")]
    public string GroupName { get; set; } = string.Empty;

    [MaxLength(200)]
    [Display(Name = "Contact Person")]
    public string? ContactPerson { get; set; }

    /// <summary>
    /// An empty email passes, since EmailAddress checks only values that are present.
    /// </summary>
    [MaxLength(200)]
    [Display(Name = "Email")]
    [EmailAddress(ErrorMessage = "Invalid email address.")]
    public string? EmailID { get; set; }

    [MaxLength(20)]
    [Display(Name = "WhatsApp No")]
    public string? WhatsAppNo { get; set; }

    [MaxLength(200)]
    public string? Place { get; set; }

    [Required]
    [MaxLength(256)]
    [Display(Name = "User Name")]
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// The password is only required here; its strength rules come from Identity when the account
    /// is created.
    /// </summary>
    [Required]
    [DataType(DataType.Password)]
    public string Password { get; set; } = string.Empty;
}
