/*
 * Maps the entities onto one Entity Framework Core context that also carries the Identity tables
 * for AppUser. Each DbSet property hands back the context's set for its entity. OnModelCreating
 * sets the entity-named keys and links the masters in one-to-many chains.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;

namespace Portal.Infrastructure.Data;

/// <summary>
/// The one database of the program: Identity's tables plus the masters and the outlet entries.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options) : IdentityDbContext<AppUser>(options)
{
    /// <summary>
    /// These properties are expression-bodied, so each read calls Set&lt;T&gt;() on the context and
    /// no field is kept.
    /// </summary>
    public DbSet<GroupMaster> Groups => Set<GroupMaster>();
    public DbSet<OutletMaster> Outlets => Set<OutletMaster>();
    public DbSet<LiquorGroupMaster> LiquorGroups => Set<LiquorGroupMaster>();
    public DbSet<CategoryMaster> Categories => Set<CategoryMaster>();
    public DbSet<BrandMaster> Brands => Set<BrandMaster>();
    public DbSet<ItemMaster> Items => Set<ItemMaster>();
    public DbSet<OutletItemMaster> OutletItems => Set<OutletItemMaster>();
    public DbSet<RetailRateMaster> RetailRates => Set<RetailRateMaster>();
    public DbSet<WholesaleRateMaster> WholesaleRates => Set<WholesaleRateMaster>();
    public DbSet<DailySheet> DailySheets => Set<DailySheet>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<CashEntry> CashEntries => Set<CashEntry>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<DeviceToken> DeviceTokens => Set<DeviceToken>();
    public DbSet<SyncState> SyncStates => Set<SyncState>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // This call must stay: it configures Identity's user, role and claim tables, which would
        // otherwise be absent from the model.
        base.OnModelCreating(builder);

        // Keys named after the entity rather than "Id", which EF's conventions miss.
        builder.Entity<GroupMaster>().HasKey(g => g.GroupID);
        builder.Entity<OutletMaster>().HasKey(o => o.OutletID);
        builder.Entity<LiquorGroupMaster>().HasKey(l => l.LiquorGroupID);
        builder.Entity<CategoryMaster>().HasKey(c => c.CategoryID);
        builder.Entity<BrandMaster>().HasKey(b => b.BrandID);
        builder.Entity<ItemMaster>().HasKey(i => i.ItemID);

        // The links run from group to outlets, and from liquor group to categories to brands to
        // items. Each link names both navigations, so Group and Outlets, for example, describe the
        // one foreign key GroupID.
        builder.Entity<OutletMaster>().HasOne(o => o.Group).WithMany(g => g.Outlets).HasForeignKey(o => o.GroupID);
        builder.Entity<CategoryMaster>().HasOne(c => c.LiquorGroup).WithMany(l => l.Categories).HasForeignKey(c => c.LiquorGroupID);
        builder.Entity<BrandMaster>().HasOne(b => b.Category).WithMany(c => c.Brands).HasForeignKey(b => b.CategoryID);
        builder.Entity<ItemMaster>().HasOne(i => i.Brand).WithMany(b => b.Items).HasForeignKey(i => i.BrandID);
    }
}
