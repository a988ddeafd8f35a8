/*
 * Builds one social conversation with two incoming messages and an outgoing reply. It prints the
 * preview, unread count and messages, marks the conversation read, then prints one activity
 * entry's age.
 */
using Portal.State;

// A conversation with one player: two incoming messages and one reply.
// Timestamps are UTC, as SocialMessageEntry.TimeDisplay expects.
var now = DateTime.UtcNow;
var conversation = new SocialConversation("Alice");
conversation.AddIncoming("Alice", "Are you at the outlet today?", now.AddDays(-3));
conversation.AddIncoming("Alice", "Stock arrived yesterday.", now.AddDays(-1));
conversation.AddOutgoing("Thanks, I'll check it now.", now);

Console.WriteLine($"Conversation with {conversation.OtherName}");
// The preview is the reply, the last message added, while the unread count includes only the two
// incoming messages.
Console.WriteLine($"Preview: {conversation.LastMessagePreview}");
Console.WriteLine($"Unread:  {conversation.UnreadCount}");
foreach (var message in conversation.Messages)
{
    // The message from three days ago prints as a date, and the one from a day ago as Yesterday
    // with its time.
    Console.WriteLine($"  [{message.TimeDisplay}] {message.Sender}: {message.Text}");
}

conversation.MarkRead();
Console.WriteLine($"Unread after MarkRead: {conversation.UnreadCount}");

var activity = new SocialActivityEntry("icon.png", "Alice came online", now.AddHours(-2));
Console.WriteLine($"Activity: {activity.Text}, {activity.AgeText}");
