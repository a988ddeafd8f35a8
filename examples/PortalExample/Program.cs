/*
 * Shows the Portal library's user adapter and phone patterns in a console program. It builds an
 * Autofac container from CoreRegistrationModule and resolves one IUserAdapter. It initializes that
 * adapter with two users in turn, printing each display name, then tests three sample numbers
 * against both patterns.
 */
using System.Text.RegularExpressions;
using Autofac;
using Portal.Core;
using Portal.Core.Adapters;
using Portal.Core.Bootstraper;
using Portal.Model;

// The module registers every "...Adapter" type of the Portal library under its interfaces.
var builder = new ContainerBuilder();
builder.RegisterModule<CoreRegistrationModule>();
using var container = builder.Build();

var adapter = container.Resolve<IUserAdapter>();
adapter.Initialize(new ExampleUser { Id = 1, Login = "jkowalski", FirstName = "Jan", LastName = "Kowalski" });
Console.WriteLine($"Display name: {adapter.DisplayName}");

// The same adapter is initialized again; with no names it falls back to the login.
adapter.Initialize(new ExampleUser { Id = 2, Login = "anowak" });
Console.WriteLine($"Display name without a name: {adapter.DisplayName}");

foreach (var phone in new[] { "+48 600 700 800", "22 555-12-34", "12345" })
{
    var mobile = Regex.IsMatch(phone, RegularExpressions.POLISH_MOBILE_PHONE_NUMBER);
    var stationary = Regex.IsMatch(phone, RegularExpressions.POLISH_STATIONARY_PHONE_NUMBER);
    Console.WriteLine($"{phone,-16} mobile: {mobile,-5} stationary: {stationary}");
}

class ExampleUser : IUser
{
    public int Id { get; init; }
    public string Login { get; init; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
}
