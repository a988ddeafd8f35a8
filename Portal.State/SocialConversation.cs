/*
 * Keeps the message list and unread counter for one chat partner and raises property-change
 * notifications so bound views refresh. Messages are appended through the two Add methods. These
 * also announce HasMessages, LastMessagePreview and LastMessageTime, which are computed from the
 * last list entry and would not notify on their own. Only incoming messages raise the unread
 * count, and MarkRead resets it.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace Portal.State;

/// <summary>Chat conversation with a single player.</summary>
public sealed class SocialConversation : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Exposed directly through Messages, so items added there from outside bypass the unread count
    /// and the derived-property notifications.
    /// </summary>
    private readonly ObservableCollection<SocialMessageEntry> _messages = new();
    private int _unreadCount;

    public SocialConversation(string otherName)
    {
        OtherName = otherName ?? throw new ArgumentNullException(nameof(otherName));
    }

    public string OtherName { get; }
    public ObservableCollection<SocialMessageEntry> Messages => _messages;

    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            // Assigning the current value raises nothing, so MarkRead on a conversation that is
            // already read stays silent.
            if (_unreadCount != value)
            {
                _unreadCount = value;
                OnPropertyChanged();
            }
        }
    }

    public bool HasMessages => _messages.Count > 0;
    public string LastMessagePreview
    {
        get => _messages.Count > 0 ? _messages[^1].Text : string.Empty;
    }
    public DateTime? LastMessageTime
    {
        get => _messages.Count > 0 ? _messages[^1].Timestamp : null;
    }

    public void AddIncoming(string sender, string text, DateTime timestamp)
    {
        _messages.Add(new SocialMessageEntry(sender, text, timestamp, isOutgoing: false));
        UnreadCount++;
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(LastMessagePreview));
        OnPropertyChanged(nameof(LastMessageTime));
    }

    public void AddOutgoing(string text, DateTime timestamp)
    {
        // Outgoing messages use the fixed sender "You" and leave UnreadCount unchanged.
        _messages.Add(new SocialMessageEntry("You", text, timestamp, isOutgoing: true));
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(LastMessagePreview));
        OnPropertyChanged(nameof(LastMessageTime));
    }

    public void MarkRead()
    {
        if (UnreadCount > 0)
        {
            UnreadCount = 0;
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
