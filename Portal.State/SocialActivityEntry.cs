/*
 * Immutable activity record holding an icon pack URI, text and time, and giving its age relative
 * to the UTC clock as a short English phrase.
 */
using System;

namespace Portal.State;

/// <summary>An activity log entry.</summary>
public sealed class SocialActivityEntry
{
    public SocialActivityEntry(string iconPackUri, string text, DateTime timestamp)
    {
        IconPackUri = iconPackUri;
        Text = text;
        Timestamp = timestamp;
    }

    public string IconPackUri { get; }
    public string Text { get; }
    public DateTime Timestamp { get; }

    public string AgeText
    {
        get
        {
            // A future timestamp gives a negative age and reads "just now"; each bucket truncates,
            // so 90 minutes (1.5 hours) reads "1 hour ago".
            var age = DateTime.UtcNow - Timestamp;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} minute{((int)age.TotalMinutes == 1 ? "" : "s")} ago";
            if (age.TotalHours < 24) return $"{(int)age.TotalHours} hour{((int)age.TotalHours == 1 ? "" : "s")} ago";
            return $"{(int)age.TotalDays} day{((int)age.TotalDays == 1 ? "" : "s")} ago";
        }
    }
}
