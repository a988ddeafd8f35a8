/*
 * Top of the grouping chain: a group owns categories, and each category owns brands; DisplayOrder
 * defaults to zero.
 */
using System;
using System.Collections.Generic;

namespace Portal.Domain.Entities;

public class LiquorGroupMaster
{
    public int LiquorGroupID { get; set; }

    public string GroupName { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public ICollection<CategoryMaster> Categories { get; set; } = [];
}
