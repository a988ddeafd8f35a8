/*
 * Defines the report screens' models, each pairing filters such as an optional outlet, a date or a
 * period with a list of result rows. Some rows derive figures on read, such as gross profit, net
 * profit and the brandwise grand total. Others, like MonthlyStatementRow, hold figures supplied by
 * whoever fills them. Date-range filters have no initializer and start at DateTime.MinValue,
 * whereas single-date filters default to today.
 */
using System.ComponentModel.DataAnnotations;

namespace Portal.Web.Models.Reports;

public class DailySheetReportViewModel
{
    /// <summary>
    /// Nullable, so this report can be built with no outlet chosen.
    /// </summary>
    public int? OutletID { get; set; }

    public DateTime EntryDate { get; set; } = DateTime.Today;

    public List<DailySheetReportRow> Rows { get; set; } = new();
}

/// <summary>
/// Carries computed amounts and ClosingStock but no rates, unlike the DailySheetRow it summarises
/// per item.
/// </summary>
public class DailySheetReportRow
{
    public string ItemName { get; set; } = string.Empty;

    public decimal OBStock { get; set; }

    public decimal PurchaseQty { get; set; }

    public decimal AddQty { get; set; }

    public decimal LessQty { get; set; }

    public decimal WholesaleQty { get; set; }

    public decimal WholeSaleAmount { get; set; }

    public decimal RetailSaleQty { get; set; }

    public decimal RetailSaleAmount { get; set; }

    public decimal ClosingStock { get; set; }
}

public class PurchaseSummaryViewModel
{
    public int? OutletID { get; set; }

    /// <summary>
    /// With no initializer, DateFrom and DateTo remain DateTime.MinValue until the caller sets
    /// them.
    /// </summary>
    public DateTime DateFrom { get; set; }

    public DateTime DateTo { get; set; }

    public List<PurchaseSummaryRow> Rows { get; set; } = new();
}

public class PurchaseSummaryRow
{
    public string OutletName { get; set; } = string.Empty;

    public string BrandName { get; set; } = string.Empty;

    public decimal TotalBoxQty { get; set; }

    public decimal TotalBottlesQty { get; set; }

    public decimal TotalAmount { get; set; }

    public decimal TotalAROED { get; set; }

    public decimal TotalTCS { get; set; }
}

public class GrossProfitViewModel
{
    public int? OutletID { get; set; }

    public DateTime DateFrom { get; set; }

    public DateTime DateTo { get; set; }

    public List<GrossProfitRow> Rows { get; set; } = new();
}

public class GrossProfitRow
{
    public string OutletName { get; set; } = string.Empty;

    public decimal TotalSalesAmt { get; set; }

    public decimal TotalCost { get; set; }

    /// <summary>
    /// Derived on every read. For example, sales 50000 minus cost 42000 gives 8000, and a negative
    /// result means cost exceeded sales.
    /// </summary>
    public decimal GrossProfit => TotalSalesAmt - TotalCost;
}

public class NetProfitViewModel
{
    public int? OutletID { get; set; }

    public DateTime DateFrom { get; set; }

    public DateTime DateTo { get; set; }

    public List<NetProfitRow> Rows { get; set; } = new();
}

public class NetProfitRow
{
    public int OutletID { get; set; }

    public string OutletName { get; set; } = string.Empty;

    public decimal TotalSalesAmt { get; set; }

    public decimal TotalCost { get; set; }

    public decimal AROED { get; set; }

    public decimal Expenses { get; set; }

    public decimal GrossProfit => TotalSalesAmt - TotalCost;

    /// <summary>
    /// Builds on the derived gross profit. For example, with sales 50000, cost 42000, AROED 3000
    /// and expenses 1500, gross is 8000 and net is 8000 − 3000 − 1500 = 3500.
    /// </summary>
    public decimal NetProfit => GrossProfit - AROED - Expenses;
}

public class MonthlyStatementViewModel
{
    public int? OutletID { get; set; }

    /// <summary>
    /// Year and Month are plain ints that default to 0, and this model does no range check on them.
    /// </summary>
    public int Year { get; set; }

    public int Month { get; set; }

    public List<MonthlyStatementRow> Rows { get; set; } = new();
}

public class MonthlyStatementRow
{
    public string OutletName { get; set; } = string.Empty;

    public decimal TotalPurchaseAmt { get; set; }

    public decimal TotalWholesaleAmt { get; set; }

    public decimal TotalRetailAmt { get; set; }

    /// <summary>
    /// Unlike GrossProfitRow, this is a stored value that is not computed from the row's other
    /// amounts.
    /// </summary>
    public decimal GrossProfit { get; set; }

    public decimal ClosingStockValue { get; set; }
}

public class ItemwiseClosingStockViewModel
{
    public int? OutletID { get; set; }

    public DateTime AsOfDate { get; set; } = DateTime.Today;

    public List<ItemwiseClosingStockRow> Rows { get; set; } = new();
}

public class ItemwiseClosingStockRow
{
    public string OutletName { get; set; } = string.Empty;

    public string ItemName { get; set; } = string.Empty;

    public DateTime EntryDate { get; set; }

    public decimal ClosingStock { get; set; }

    public decimal StockValue { get; set; }
}

/// <summary>
/// Has no outlet filter. Each result row is keyed by both group name and outlet name.
/// </summary>
public class GroupwiseClosingStockViewModel
{
    public DateTime AsOfDate { get; set; } = DateTime.Today;

    public List<GroupwiseClosingStockRow> Rows { get; set; } = new();
}

public class GroupwiseClosingStockRow
{
    public string GroupName { get; set; } = string.Empty;

    public string OutletName { get; set; } = string.Empty;

    public decimal TotalQty { get; set; }

    public decimal TotalValue { get; set; }
}

public class TransactionSummaryViewModel
{
    /// <summary>
    /// Nullable, so the summary can be built without choosing an outlet. Each row still carries its
    /// own OutletID.
    /// </summary>
    public int? OutletID { get; set; }

    public DateTime DateFrom { get; set; }

    public DateTime DateTo { get; set; }

    public List<TransactionSummaryRow> Rows { get; set; } = new();
}

public class TransactionSummaryRow
{
    public int OutletID { get; set; }

    public string OutletName { get; set; } = string.Empty;

    public int PurchaseCount { get; set; }

    public decimal PurchaseAmt { get; set; }

    public int DailySheetCount { get; set; }

    public decimal WholesaleAmt { get; set; }

    public decimal RetailAmt { get; set; }

    public int StockTransferCount { get; set; }

    public int CashEntryCount { get; set; }
}

public class BrandwiseReportViewModel
{
    public DateTime DateFrom { get; set; }

    public DateTime DateTo { get; set; }

    public List<BrandwiseReportRow> Rows { get; set; } = new();
}

public class BrandwiseReportRow
{
    public string BrandName { get; set; } = string.Empty;

    public decimal PurchaseQty { get; set; }

    public decimal TotalWholesaleAmt { get; set; }

    public decimal TotalRetailAmt { get; set; }

    public decimal ClosingStock { get; set; }

    /// <summary>
    /// Adds only the two sale amounts. PurchaseQty and ClosingStock are quantities and take no
    /// part, so 12000 wholesale + 30000 retail gives 42000.
    /// </summary>
    public decimal GrandTotal => TotalWholesaleAmt + TotalRetailAmt;
}
