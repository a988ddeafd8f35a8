/*
 * Keeps the active title and the title lists for data binding, refreshed from a titles snapshot
 * payload. Each snapshot replaces the active name and id and rebuilds both collections from
 * scratch, so nothing is merged with earlier contents.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Portal.Protocol;

namespace Portal.State;

public sealed class TitlesViewModel : INotifyPropertyChanged
{
    private string _activeTitle = string.Empty;
    private string _activeTitleId = string.Empty;

    public string ActiveTitle
    {
        get => _activeTitle;
        set
        {
            // Equal values return early, so bindings get no redundant change notice.
            if (_activeTitle == value)
                return;
            _activeTitle = value;
            OnPropertyChanged();
        }
    }

    public string ActiveTitleId
    {
        get => _activeTitleId;
        set
        {
            if (_activeTitleId == value)
                return;
            _activeTitleId = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<TitleRecord> UnlockedTitles { get; } = new();
    public ObservableCollection<TitleRecord> AvailableTitles { get; } = new();

    public bool HasTitles => UnlockedTitles.Count > 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void ApplySnapshot(TitlesSnapshotPayload? payload)
    {
        // A null payload leaves all state as it was.
        if (payload is null)
            return;

        ActiveTitle = payload.ActiveTitle ?? string.Empty;
        ActiveTitleId = payload.ActiveTitleId ?? string.Empty;

        UnlockedTitles.Clear();
        // A missing list yields an empty collection rather than keeping stale entries.
        foreach (var title in payload.Unlocked ?? Array.Empty<TitleRecord>())
            UnlockedTitles.Add(title);

        AvailableTitles.Clear();
        foreach (var title in payload.Titles ?? Array.Empty<TitleRecord>())
            AvailableTitles.Add(title);

        // HasTitles has no setter, so its change notice must be raised by hand once the unlocked
        // list is rebuilt.
        OnPropertyChanged(nameof(HasTitles));
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
