/*
 * Immutable chat message whose TimeDisplay formats its time according to the day, relative to the
 * current UTC date.
 */
using System;

namespace Portal.State;

/// <summary>A single chat message within a conversation.</summary>
public sealed class SocialMessageEntry
{
    public SocialMessageEntry(string sender, string text, DateTime timestamp, bool isOutgoing)
    {
        Sender = sender;
        Text = text;
        Timestamp = timestamp;
        IsOutgoing = isOutgoing;
    }

    public string Sender { get; }
    public string Text { get; }
    public DateTime Timestamp { get; }
    public bool IsOutgoing { get; }

    public string TimeDisplay
    {
        get
        {
            var now = DateTime.UtcNow;
            // The date is compared with UtcNow's date, so Timestamp is read as UTC. Today gives
            // "14:05", the previous day gives "Yesterday 14:05", and anything else gives a form
            // like "03/07/24 14:05" with a two-digit year.
            if (Timestamp.Date == now.Date)
                return $"{Timestamp.Hour:00}:{Timestamp.Minute:00}";
            if (Timestamp.Date == now.Date.AddDays(-1))
                return $"Yesterday {Timestamp.Hour:00}:{Timestamp.Minute:00}";
            return $"{Timestamp.Month:00}/{Timestamp.Day:00}/{Timestamp.Year % 100:00} {Timestamp.Hour:00}:{Timestamp.Minute:00}";
        }
    }
}
