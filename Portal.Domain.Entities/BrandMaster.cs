/*
 * Holds one brand, linked up to an optional category and down to its items, with defaults set when
 * the object is constructed.
 */
using System;
using System.Collections.Generic;

namespace Portal.Domain.Entities;

public class BrandMaster
{
    public int BrandID { get; set; }

    /// <summary>
    /// Nullable, so a brand need not belong to any category.
    /// </summary>
    public int? CategoryID { get; set; }

    public CategoryMaster? Category { get; set; }

    public string BrandName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public ICollection<ItemMaster> Items { get; set; } = [];
}
