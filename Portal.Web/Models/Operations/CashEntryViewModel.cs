/*
 * Holds one outlet's cash reconciliation for a single date and derives the expected cash and the
 * shortfall or excess against the counted closing cash.
 */
using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Operations;

public class CashEntryViewModel
{
    public int OutletID { get; set; }

    public int GroupID { get; set; }

    public DateTime EntryDate { get; set; } = DateTime.Today;

    [Display(Name = "Opening Cash")]
    public decimal OpeningCash { get; set; }

    [Display(Name = "Total Retail Sales (auto)")]
    public decimal RetailSalesToday { get; set; }

    [Display(Name = "Cash Deposited")]
    public decimal CashDeposited { get; set; }

    public decimal Expenses { get; set; }

    [Display(Name = "Closing Cash (counted)")]
    public decimal ClosingCash { get; set; }

    public string Remarks { get; set; } = string.Empty;

    /// <summary>
    /// Recomputed on every read. For example, 1000 opening + 5000 sales − 4000 deposited − 200
    /// expenses gives 1800.
    /// </summary>
    public decimal ExpectedCash => OpeningCash + RetailSalesToday - CashDeposited - Expenses;

    /// <summary>
    /// A counted 1750 against an expected 1800 gives −50, so a negative value means less cash was
    /// counted than expected.
    /// </summary>
    public decimal Variance => ClosingCash - ExpectedCash;
}
