/*
 * Holds a group's name, optional contact details, an active flag that starts true, and the outlets
 * it owns.
 */
using System.Collections.Generic;

namespace Portal.Domain.Entities;

/// <summary>
/// A parent group that owns outlets and users.
/// </summary>
public class GroupMaster
{
    public int GroupID { get; set; }

    public string GroupName { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? EmailID { get; set; }
    public string? WhatsAppNo { get; set; }
    public string? Place { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Starts as an empty collection, so a newly created group has an empty, non-null outlet list.
    /// </summary>
    public ICollection<OutletMaster> Outlets { get; set; } = [];
}
