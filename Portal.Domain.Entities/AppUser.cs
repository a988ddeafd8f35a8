using Microsoft.AspNetCore.Identity;

namespace Portal.Domain.Entities;

/// <summary>
/// A signed-in account: platform admin, group admin or outlet user.
/// </summary>
public class AppUser : IdentityUser
{
    public int GroupID { get; set; }

    /// <summary>
    /// Set for outlet users only.
    /// </summary>
    public int? OutletID { get; set; }

    public string UserType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
