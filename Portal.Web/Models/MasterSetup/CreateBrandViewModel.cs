using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.MasterSetup;

/// <summary>Brand page: one brand plus its multi-size pricing grid.</summary>
public class CreateBrandViewModel
{
    [Required]
    [MaxLength(200)]
    [Display(Name = "Brand Name")]
    public string BrandName { get; set; } = string.Empty;

    /// <summary>
    /// Null leaves the brand uncategorised, matching the nullable CategoryID on BrandDto.
    /// </summary>
    [Display(Name = "Category")]
    public int? CategoryID { get; set; }

    /// <summary>One row per standard bottle size: tick + KSBCL code +
    /// prices.</summary>
    public List<BrandItemRow> Items { get; set; } = new()
    {
        new BrandItemRow(2000),
        new BrandItemRow(1000),
        new BrandItemRow(750),
        new BrandItemRow(650),
        new BrandItemRow(350),
        new BrandItemRow(330),
        new BrandItemRow(180),
        new BrandItemRow(90),
        new BrandItemRow(60)
    };
}

/// <summary>
/// The parameterless constructor is needed for model binding to build rows from a posted form.
/// </summary>
public class BrandItemRow
{
    public BrandItemRow() { }

    /// <summary>
    /// Sets the fixed bottle size for a grid row; the pricing fields start at their defaults.
    /// </summary>
    public BrandItemRow(int ml) { BottleMl = ml; }

    /// <summary>
    /// Only ticked rows should become items; unticked sizes keep their default values and are
    /// ignored.
    /// </summary>
    public bool IsSelected { get; set; }

    public int BottleMl { get; set; }

    [Display(Name = "KSBCL Code")]
    // Unticked sizes post an empty code, which must not fail the implicit required check.
    [Required(AllowEmptyStrings = true), DisplayFormat(ConvertEmptyStringToNull = false)]
    public string KSBCLItemCode { get; set; } = string.Empty;

    [Display(Name = "Invoice Rate")]
    public decimal InvoiceRate { get; set; }

    public decimal AROED { get; set; }

    public decimal MRP { get; set; }
}
