/*
 * Works out the starting values for one outlet's daily stock sheet for one item on one date. If a
 * sheet is already stored for that exact date, its saved figures are returned. Otherwise a new set
 * is built from the latest earlier sheet's closing stock, the outlet's retail rate record, the
 * item's invoice rate and that day's purchases. In both cases the wholesale rate comes from the
 * outlet's wholesale rate table, and the result is handed back as a DailySheetDefaults object.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Portal.Web.Controllers
{
    public partial class OperationsController : Controller
    {
        // ═══════════════════════════════════════
        // DAILY SHEET DEFAULTS
        // ═══════════════════════════════════════
        public async Task<DailySheetDefaults> GetDailySheetDefaults(int outletId, int itemId, DateTime date)
        {
            // Only the caller's own outlet is read; another outlet's id gets empty defaults.
            if ((await _users.GetUserAsync(User))?.OutletID != outletId)
                return new DailySheetDefaults();

            // Check if daily sheet exists for this date
            var existing = await _db.DailySheets
                .FirstOrDefaultAsync(ds => ds.OutletID == outletId && ds.ItemID == itemId && ds.EntryDate == date);

            // Get wholesale rate
            var wholesaleRate = await _db.WholesaleRates
                .Where(w => w.OutletID == outletId && w.ItemID == itemId)
                .Select(w => w.WholesaleRate)
                .FirstOrDefaultAsync();

            // A stored sheet keeps its own figures, but the wholesale rate is still the current
            // table value, which is zero when no row exists.
            if (existing != null)
            {
                return new DailySheetDefaults
                {
                    ID = existing.ID,
                    IsClosed = existing.IsClosed,
                    OBStock = existing.OBStock,
                    PurchaseQty = existing.PurchaseQty,
                    AddQty = existing.AddQty,
                    LessQty = existing.LessQty,
                    WholesaleQty = existing.WholesaleQty,
                    WholesaleRate = wholesaleRate,
                    RetailSaleQty = existing.RetailSaleQty,
                    RetailRate = existing.RetailRate,
                    PurchaseRate = existing.PurchaseRate,
                    AROED = existing.AROED
                };
            }

            // New entry — get opening stock from last day's closing
            var lastClosing = await _db.DailySheets
                .Where(ds => ds.OutletID == outletId && ds.ItemID == itemId && ds.EntryDate < date)
                .OrderByDescending(ds => ds.EntryDate)
                .Select(ds => (decimal?)ds.ClosingStock)
                .FirstOrDefaultAsync();

            // Fallback: get opening stock from retail rate
            var retailInfo = await _db.RetailRates
                .Where(r => r.OutletID == outletId && r.ItemID == itemId)
                .Select(r => new { r.RetailRate, r.OpeningStock })
                .FirstOrDefaultAsync();

            // Get invoice rate and AROED
            var itemInfo = await _db.Items
                .Where(i => i.ItemID == itemId)
                .Select(i => new { i.InvoiceRate, i.AROED })
                .FirstOrDefaultAsync();

            // Get purchases for this date
            var purchaseQty = await _db.Purchases
                .Where(p => p.OutletID == outletId && p.ItemID == itemId && p.PurchaseDate == date)
                .Select(p => p.BoxQty * 12 + p.BottlesQty)
                .ToListAsync();

            // Movement quantities start at zero. Opening stock falls back from the previous
            // closing stock to the retail record's opening stock, then to zero. The cast to
            // decimal? in the closing-stock query makes "no earlier sheet" come out as null rather
            // than zero, so the fallback can apply. Purchases count 12 bottles per box, so 2 boxes
            // and 5 bottles give 29, and a day with no purchases sums to 0.
            return new DailySheetDefaults
            {
                ID = 0,
                IsClosed = false,
                OBStock = lastClosing ?? retailInfo?.OpeningStock ?? 0,
                PurchaseQty = purchaseQty.Sum(),
                AddQty = 0,
                LessQty = 0,
                WholesaleQty = 0,
                WholesaleRate = wholesaleRate,
                RetailSaleQty = 0,
                RetailRate = retailInfo?.RetailRate ?? 0,
                PurchaseRate = itemInfo?.InvoiceRate ?? 0,
                AROED = itemInfo?.AROED ?? 0
            };
        }

        /// <summary>
        /// Carries the values used to pre-fill a sheet. A new instance, with every value zero or
        /// false, is also what the outlet check returns.
        /// </summary>
        public class DailySheetDefaults
        {
            /// <summary>
            /// Zero means no sheet is stored for the date yet. Otherwise it is the stored sheet's
            /// id.
            /// </summary>
            public int ID { get; set; }
            /// <summary>
            /// Copied from the stored sheet. It is always false for a new entry.
            /// </summary>
            public bool IsClosed { get; set; }
            public decimal OBStock { get; set; }
            public decimal PurchaseQty { get; set; }
            public decimal AddQty { get; set; }
            public decimal LessQty { get; set; }
            public decimal WholesaleQty { get; set; }
            /// <summary>
            /// Read fresh from the wholesale rate table on both paths rather than taken from the
            /// stored sheet.
            /// </summary>
            public decimal WholesaleRate { get; set; }
            public decimal RetailSaleQty { get; set; }
            /// <summary>
            /// For a new entry this comes from the retail rate record, defaulting to zero.
            /// </summary>
            public decimal RetailRate { get; set; }
            /// <summary>
            /// For a new entry this is the item's invoice rate, or zero when the item is not found.
            /// </summary>
            public decimal PurchaseRate { get; set; }
            public decimal AROED { get; set; }
        }
    }
}
