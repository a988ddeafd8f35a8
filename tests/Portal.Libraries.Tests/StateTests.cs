/*
 * Tests the social state types: a conversation's unread count and preview, message time labels,
 * and activity age text in whole units.
 */
using Portal.State;

namespace Portal.Libraries.Tests;

public class StateTests
{
    [Fact]
    public void Conversation_counts_only_incoming_as_unread_and_previews_the_last_message()
    {
        var conversation = new SocialConversation("Alice");
        conversation.AddIncoming("Alice", "hi", DateTime.UtcNow);
        conversation.AddIncoming("Alice", "there?", DateTime.UtcNow);
        conversation.AddOutgoing("yes", DateTime.UtcNow);

        // The later outgoing reply leaves both incoming messages unread but becomes the preview.
        Assert.Equal(2, conversation.UnreadCount);
        Assert.Equal("yes", conversation.LastMessagePreview);

        conversation.MarkRead();
        Assert.Equal(0, conversation.UnreadCount);
    }

    [Fact]
    public void Message_time_reads_today_yesterday_or_the_date()
    {
        // The time is 09:05 UTC today; the same time yesterday gets the Yesterday prefix.
        var today = DateTime.UtcNow.Date.AddHours(9).AddMinutes(5);
        string Time(DateTime t) => new SocialMessageEntry("A", "x", t, isOutgoing: false).TimeDisplay;

        Assert.Equal("09:05", Time(today));
        Assert.Equal("Yesterday 09:05", Time(today.AddDays(-1)));
        // Older times show month, day and two-digit year before the 24-hour time.
        Assert.Equal("03/07/24 14:05", Time(new DateTime(2024, 3, 7, 14, 5, 0)));
    }

    /// <summary>
    /// Ages round down: half a minute reads as just now, 180 minutes as three hours and 1440
    /// minutes as one day.
    /// </summary>
    [Theory]
    [InlineData(0.5, "just now")]
    [InlineData(1, "1 minute ago")]
    [InlineData(5, "5 minutes ago")]
    [InlineData(60, "1 hour ago")]
    [InlineData(180, "3 hours ago")]
    [InlineData(1440, "1 day ago")]
    [InlineData(4320, "3 days ago")]
    public void Activity_age_reads_in_whole_units(double minutesAgo, string expected)
    {
        // A few seconds on top keep the age inside its unit while the test runs.
        var entry = new SocialActivityEntry("icon", "x", DateTime.UtcNow.AddMinutes(-minutesAgo).AddSeconds(-5));
        Assert.Equal(expected, entry.AgeText);
    }
}
