/*
 * Configures and starts the web portal. The provider setting picks SQLite or PostgreSQL and also
 * decides whether the sync background service runs. Before serving requests the program creates
 * the schema, the three roles and, when settings supply one, the first platform admin. It then
 * wires routing, authentication and authorization in that order.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Portal.Application.Interfaces;
using Portal.Domain.Entities;
using Portal.Infrastructure.Data;
using Portal.Web.Services;

var builder = WebApplication.CreateBuilder(args);

// "Sqlite" is one outlet's offline install; any other provider is the central PostgreSQL server.
var isOffline = string.Equals(builder.Configuration["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase);
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");

// The entities store DateTime.Today (local kind), which Npgsql refuses for timestamptz by default.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

builder.Services.AddDbContext<AppDbContext>(options =>
{
    if (isOffline) options.UseSqlite(connectionString);
    else options.UseNpgsql(connectionString);
});

builder.Services.AddIdentity<AppUser, IdentityRole>()
    .AddEntityFrameworkStores<AppDbContext>()
    .AddDefaultTokenProviders();
// Unauthenticated requests are redirected to AccountController's login action, and role failures
// go to its access-denied action.
builder.Services.ConfigureApplicationCookie(options =>
{
    options.LoginPath = "/Account/Login";
    options.AccessDeniedPath = "/Account/AccessDenied";
});

builder.Services.AddControllersWithViews();
builder.Services.AddHttpClient();
builder.Services.AddScoped<IActivityLogService, ActivityLogService>();
builder.Services.AddScoped<IDashboardService, DashboardService>();
if (isOffline) builder.Services.AddHostedService<SyncBackgroundService>();

var app = builder.Build();

// The context and the Identity managers are scoped services, so seeding runs in its own scope,
// which is disposed before the app starts.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // This creates the database and its tables only when the database does not exist; it never
    // changes an existing schema.
    await db.Database.EnsureCreatedAsync();

    var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    foreach (var role in new[] { "PlatformSuperAdmin", "GroupSuperAdmin", "OutletUser" })
    {
        // Each role is checked first, so restarts leave existing roles alone.
        if (!await roles.RoleExistsAsync(role)) await roles.CreateAsync(new IdentityRole(role));
    }

    // The first platform admin comes from settings only; there is no password in the code.
    var adminName = app.Configuration["Seed:AdminUserName"];
    var adminPassword = app.Configuration["Seed:AdminPassword"];
    var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
    // Both settings must be non-empty and the name unused, so a restart neither duplicates the
    // admin nor resets the password.
    if (!string.IsNullOrEmpty(adminName) && !string.IsNullOrEmpty(adminPassword)
        && await users.FindByNameAsync(adminName) is null)
    {
        var admin = new AppUser { UserName = adminName, DisplayName = adminName, UserType = "PlatformSuperAdmin" };
        var created = await users.CreateAsync(admin, adminPassword);
        // A refused name or password stops startup, with Identity's error descriptions joined by
        // spaces.
        if (!created.Succeeded)
            throw new InvalidOperationException(string.Join(" ", created.Errors.Select(e => e.Description)));
        await users.AddToRoleAsync(admin, "PlatformSuperAdmin");
    }
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}

app.UseRouting();
// Authentication must run before authorization so that role checks see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();

app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Home}/{action=Index}/{id?}");

app.Run();

/// <summary>Lets the tests start the program through WebApplicationFactory.</summary>
public partial class Program { }
