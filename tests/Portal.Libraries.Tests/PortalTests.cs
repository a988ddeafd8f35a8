/*
 * Tests the Portal library: the user adapter's display name rules, the two phone patterns and Game
 * equality. Each adapter comes from a fresh Autofac container built with CoreRegistrationModule,
 * as in the example program.
 */
using System.Text.RegularExpressions;
using Autofac;
using Portal.Core;
using Portal.Core.Adapters;
using Portal.Core.Bootstraper;
using Portal.Core.Domain.Model.Content;
using Portal.Model;

namespace Portal.Libraries.Tests;

public class PortalTests
{
    private sealed class User : IUser
    {
        /// <summary>
        /// Id and Login are fixed and only the names vary per case, so the login is the last
        /// fallback checked.
        /// </summary>
        public int Id => 1;
        public string Login => "jkowalski";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
    }

    private static IUserAdapter Adapter()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<CoreRegistrationModule>();
        return builder.Build().Resolve<IUserAdapter>();
    }

    /// <summary>
    /// Both names are joined with a space, an empty first name leaves only the last name, and no
    /// names give the login.
    /// </summary>
    [Theory]
    [InlineData("Jan", "Kowalski", "Jan Kowalski")]
    [InlineData("", "Kowalski", "Kowalski")]
    [InlineData("", "", "jkowalski")]
    public void Display_name_is_the_full_name_or_the_login(string first, string last, string expected)
    {
        var adapter = Adapter();
        adapter.Initialize(new User { FirstName = first, LastName = last });
        Assert.Equal(expected, adapter.DisplayName);
    }

    [Fact]
    public void Reading_before_Initialize_throws()
    {
        Assert.Throws<ArgumentNullException>(() => Adapter().DisplayName);
    }

    /// <summary>
    /// The mobile pattern needs the spaces, so the same digits run together fail; a mobile number
    /// without the prefix fails the stationary pattern.
    /// </summary>
    [Theory]
    [InlineData(RegularExpressions.POLISH_MOBILE_PHONE_NUMBER, "+48 600 700 800", true)]
    [InlineData(RegularExpressions.POLISH_MOBILE_PHONE_NUMBER, "+48600700800", false)]
    [InlineData(RegularExpressions.POLISH_STATIONARY_PHONE_NUMBER, "+4822 555-12-34", true)]
    [InlineData(RegularExpressions.POLISH_STATIONARY_PHONE_NUMBER, "600 700 800", false)]
    public void Phone_patterns_match_polish_numbers(string pattern, string phone, bool matches)
    {
        Assert.Equal(matches, Regex.IsMatch(phone, pattern));
    }

    [Fact]
    public void Games_loaded_apart_with_one_ID_are_equal()
    {
        // Two separate instances with ID 7 collapse to one set entry, so equality and hashing
        // follow the ID.
        var games = new HashSet<Game> { new Game { ID = 7 }, new Game { ID = 7 } };
        Assert.Single(games);
        Assert.NotEqual(new Game { ID = 7 }, new Game { ID = 8 });
    }
}
