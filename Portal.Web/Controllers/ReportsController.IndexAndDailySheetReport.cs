using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Models.Reports;

namespace Portal.Web.Controllers
{
    public partial class ReportsController : Controller
    {
        private readonly AppDbContext _db;
        private readonly UserManager<AppUser> _users;

        public ReportsController(AppDbContext db, UserManager<AppUser> users)
        {
            _db = db;
            _users = users;
        }

        // --------------- hub ---------------

        public IActionResult Index()
        {
            ViewData["Title"] = "Reports";
            ViewData["ActiveNav"] = "Reports";
            return View();
        }

        private async Task LoadOutletFilterAsync(int? selectedOutletId)
        {
            // The dropdown is built from the same scoped set, so it never offers an outlet the caller
            // cannot see.
            var scoped = await (await ScopedOutletsAsync()).OrderBy(o => o.OutletName).ToListAsync();
            ViewBag.Outlets = new SelectList(scoped, "OutletID", "OutletName", selectedOutletId);
        }

        // --------------- Daily Sheet Report ---------------

        [HttpGet]
        public async Task<IActionResult> DailySheetReport(int? outletId, DateTime? date)
        {
            ViewData["Title"] = "Daily Sheet Report";
            ViewData["ActiveNav"] = "Reports";

            var scoped = await ScopedOutletsAsync();
            var scopedOutletIds = await scoped.Select(o => o.OutletID).ToListAsync();

            // With no outlet chosen, the first scoped outlet is preselected so the dropdown matches
            // the sheet shown below it.
            await LoadOutletFilterAsync(outletId ?? scopedOutletIds.FirstOrDefault());

            var entryDate = (date ?? DateTime.Today).Date;
            // FirstOrDefault on an empty id list gives 0, which marks "no visible outlet" in the check
            // below.
            int effectiveOutletId = outletId ?? scopedOutletIds.FirstOrDefault();

            var rows = new List<DailySheetReportRow>();
            // The Contains check stops a requested outlet id outside the caller's scope from being
            // read. In that case the view still gets the id, but with no rows.
            if (effectiveOutletId != 0 && scopedOutletIds.Contains(effectiveOutletId))
            {
                rows = await _db.DailySheets
                    .Include(ds => ds.Item).ThenInclude(i => i.Brand)
                    .Where(ds => ds.OutletID == effectiveOutletId && ds.EntryDate == entryDate)
                    .OrderBy(ds => ds.Item.Brand!.BrandName)
                    .Select(ds => new DailySheetReportRow
                    {
                        ItemName = ds.Item.Brand!.BrandName + " " + ds.Item.BottleMl + "ml",
                        OBStock = ds.OBStock,
                        PurchaseQty = ds.PurchaseQty,
                        AddQty = ds.AddQty,
                        LessQty = ds.LessQty,
                        WholesaleQty = ds.WholesaleQty,
                        WholeSaleAmount = ds.WholeSaleAmount,
                        RetailSaleQty = ds.RetailSaleQty,
                        RetailSaleAmount = ds.RetailSaleAmount,
                        ClosingStock = ds.ClosingStock,
                    })
                    .ToListAsync();
            }

            return View(new DailySheetReportViewModel
            {
                OutletID = effectiveOutletId,
                EntryDate = entryDate,
                Rows = rows,
            });
        }
    }
}
