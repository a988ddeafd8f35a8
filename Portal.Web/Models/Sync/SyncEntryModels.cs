/*
 * Shapes the push of locally recorded entries to a central server and the reply to it. A request
 * carries four lists: daily sheets, purchases, cash entries and stock transfers. Every record is
 * tagged with a Guid SyncId and an UpdatedAtUtc time, and neither the request nor its records
 * carry an OutletID. The response mirrors the four lists with SyncRowResult items, each holding a
 * SyncId, an Accepted flag and an optional error text.
 */
namespace Portal.Web.Models.Sync;

/// <summary>Entries pushed to the central server.</summary>
public class PushEntriesRequest
{
    public List<DailySheetSyncDto> DailySheets { get; set; } = new();
    public List<PurchaseSyncDto> Purchases { get; set; } = new();
    public List<CashEntrySyncDto> CashEntries { get; set; } = new();
    public List<StockTransferSyncDto> StockTransfers { get; set; } = new();
}

public class DailySheetSyncDto
{
    public Guid SyncId { get; set; }
    public int ItemID { get; set; }
    public DateTime EntryDate { get; set; }
    public decimal OBStock { get; set; }
    public decimal PurchaseQty { get; set; }
    public decimal AddQty { get; set; }
    public decimal LessQty { get; set; }
    /// <summary>
    /// Total travels as a stored figure alongside the quantities; this DTO computes nothing from
    /// them.
    /// </summary>
    public decimal Total { get; set; }
    public decimal WholesaleQty { get; set; }
    /// <summary>
    /// Spelled WholeSaleAmount, matching DailySheetReportRow rather than the WholesaleQty casing
    /// beside it.
    /// </summary>
    public decimal WholeSaleAmount { get; set; }
    public decimal RetailSaleQty { get; set; }
    public decimal RetailSaleAmount { get; set; }
    public decimal RetailRate { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal AROED { get; set; }
    public decimal ClosingStock { get; set; }
    public bool IsClosed { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public class PurchaseSyncDto
{
    public Guid SyncId { get; set; }
    public int ItemID { get; set; }
    public DateTime PurchaseDate { get; set; }
    public decimal OBStock { get; set; }
    public decimal BoxQty { get; set; }
    public decimal BottlesQty { get; set; }
    public decimal InvoiceRate { get; set; }
    public decimal Amount { get; set; }
    public decimal AROED { get; set; }
    public decimal TCS { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public class CashEntrySyncDto
{
    public Guid SyncId { get; set; }
    public DateTime EntryDate { get; set; }
    /// <summary>
    /// Unlike CashEntryViewModel, no retail sales figure is sent, so expected cash and variance
    /// cannot be recomputed from this record alone.
    /// </summary>
    public decimal OpeningCash { get; set; }
    public decimal CashDeposited { get; set; }
    public decimal Expenses { get; set; }
    public decimal ClosingCash { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}

public class StockTransferSyncDto
{
    public Guid SyncId { get; set; }
    public int ItemID { get; set; }
    public DateTime TransferDate { get; set; }
    public string Direction { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int? RelatedOutletID { get; set; }
    /// <summary>
    /// Carries both CreatedAt and UpdatedAtUtc, and only the latter is marked as UTC by its name.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>Per-record acknowledgement returned by central.</summary>
public class PushEntriesResponse
{
    public List<SyncRowResult> DailySheets { get; set; } = new();
    public List<SyncRowResult> Purchases { get; set; } = new();
    public List<SyncRowResult> CashEntries { get; set; } = new();
    public List<SyncRowResult> StockTransfers { get; set; } = new();
}

public class SyncRowResult
{
    public Guid SyncId { get; set; }
    public bool Accepted { get; set; }
    /// <summary>
    /// Stays null unless the response supplies a reason.
    /// </summary>
    public string? Error { get; set; }
}
