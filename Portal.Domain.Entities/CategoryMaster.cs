/*
 * Sits between an optional liquor group and its brands; DisplayOrder defaults to zero, so unset
 * categories share the same order value.
 */
using System;
using System.Collections.Generic;

namespace Portal.Domain.Entities;

public class CategoryMaster
{
    public int CategoryID { get; set; }

    public int? LiquorGroupID { get; set; }

    public string CategoryName { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public LiquorGroupMaster? LiquorGroup { get; set; }

    public ICollection<BrandMaster> Brands { get; set; } = [];
}
