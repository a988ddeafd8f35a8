/*
 * Defines the provisioning exchange with a central server. A ProvisionRequest sends the server
 * address and a user's credentials. PullMasterResponse returns master data for one outlet: its
 * group and outlet, categories, brands, items with their outlet positions and rates, user accounts
 * and current stock levels. Most master records carry an UpdatedAtUtc time, and the response also
 * carries the server's own UTC time.
 */
namespace Portal.Web.Models.Sync;

using System.ComponentModel.DataAnnotations;

/// <summary>Request to provision this local install against a central server.</summary>
public class ProvisionRequest
{
    public string CentralServerUrl { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

/// <summary>Master data returned by the central server.</summary>
public class PullMasterResponse
{
    /// <summary>
    /// Taken from the server's clock, so it can differ from the local machine's time.
    /// </summary>
    public DateTime ServerTimeUtc { get; set; }

    public int OutletID { get; set; }
    /// <summary>
    /// Both are nullable, so a response without them must be handled by whoever reads it.
    /// </summary>
    public GroupDto? Group { get; set; }
    public OutletDto? Outlet { get; set; }

    public List<CategoryDto> Categories { get; set; } = new();
    public List<BrandDto> Brands { get; set; } = new();
    public List<ItemDto> Items { get; set; } = new();
    public List<OutletItemDto> OutletItems { get; set; } = new();
    public List<RetailRateDto> RetailRates { get; set; } = new();
    public List<WholesaleRateDto> WholesaleRates { get; set; } = new();
    public List<SyncUserDto> Users { get; set; } = new();
    /// <summary>
    /// Each entry gives one item's closing stock together with the date that figure applies to.
    /// </summary>
    public List<CurrentStockDto> CurrentStock { get; set; } = new();
}

public class CurrentStockDto
{
    public int ItemID { get; set; }

    public decimal ClosingStock { get; set; }

    public DateTime AsOfDate { get; set; }
}

public class GroupDto
{
    public int GroupID { get; set; }

    public string GroupName { get; set; } = string.Empty;
}

public class OutletDto
{
    public int OutletID { get; set; }
    public int GroupID { get; set; }
    public string OutletName { get; set; } = string.Empty;
}

public class CategoryDto
{
    public int CategoryID { get; set; }

    public string CategoryName { get; set; } = string.Empty;

    public DateTime UpdatedAtUtc { get; set; }
}

public class BrandDto
{
    public int BrandID { get; set; }

    public string BrandName { get; set; } = string.Empty;

    public int? CategoryID { get; set; }

    public bool IsActive { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public class ItemDto
{
    public int ItemID { get; set; }

    public int BrandID { get; set; }

    public string BrandDescription { get; set; } = string.Empty;

    public int BottleMl { get; set; }

    public string KSBCLItemCode { get; set; } = string.Empty;

    public decimal InvoiceRate { get; set; }

    public decimal AROED { get; set; }

    public decimal MRP { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public class OutletItemDto
{
    public int ID { get; set; }

    public int ItemID { get; set; }

    public int ItemPosition { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public class RetailRateDto
{
    public int ID { get; set; }

    public int ItemID { get; set; }

    public decimal RetailRate { get; set; }

    /// <summary>
    /// Carries an opening stock quantity alongside the rate for the same item.
    /// </summary>
    public decimal OpeningStock { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public class WholesaleRateDto
{
    public int ID { get; set; }

    public int ItemID { get; set; }

    public decimal WholesaleRate { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public class SyncUserDto
{
    public string Id { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string? NormalizedEmail { get; set; }

    public string NormalizedUserName { get; set; } = string.Empty;

    /// <summary>
    /// This field and the two stamps below match ASP.NET Core Identity user columns, so accounts
    /// arrive already hashed rather than with plain passwords.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;

    public string SecurityStamp { get; set; } = string.Empty;

    public string ConcurrencyStamp { get; set; } = string.Empty;

    public string UserType { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public int GroupID { get; set; }

    /// <summary>
    /// Nullable while GroupID is not, so a user can belong to a group without being tied to an
    /// outlet.
    /// </summary>
    public int? OutletID { get; set; }

    public bool IsActive { get; set; }
}
