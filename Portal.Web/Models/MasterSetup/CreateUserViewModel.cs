/*
 * Binds the form that creates an outlet user for a chosen group and outlet, with the account's
 * name and password.
 */
using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.MasterSetup;

/// <summary>User page: an outlet user of one group and outlet.</summary>
public class CreateUserViewModel
{
    [Required]
    [Display(Name = "Select Group")]
    public int GroupID { get; set; }

    /// <summary>
    /// The outlet ID is nullable, so an empty outlet choice binds as null and fails Required.
    /// </summary>
    [Required]
    [Display(Name = "Select Outlet")]
    public int? OutletID { get; set; }

    [Required]
    [MaxLength(256)]
    [Display(Name = "User Name")]
    public string UserName { get; set; } = string.Empty;

    [Required]
    [DataType(DataType.Password)]
    public string Password { get; set; } = string.Empty;
}
