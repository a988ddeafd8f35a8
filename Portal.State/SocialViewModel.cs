/*
 * Turns the online player list from a WhoViewModel into searchable, filtered, sorted and paged
 * roster rows. It also keeps the friend, ignore, tell-conversation, channel and recent-activity
 * state for the social screen. Data flows from _who.Rows through VisiblePlayers, which drops
 * ignored names and wraps records in cached rows, then into FilteredPlayers, PagedPlayers and the
 * summary properties. Each of these is recomputed on every read and never stored. Changes to who
 * rows, filters, sort mode or the ignore list store no list; they raise PropertyChanged for the
 * dependent computed properties, and most of them reset paging to the first page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Portal.Protocol;

namespace Portal.State;

/// <summary>
/// Parent view-model for the Who/Social surface. Owns the "All Players"
/// grid + filters, friends, ignored players, tells and the server-backed
/// Public chat channel.
/// </summary>
public sealed class SocialViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rows shown per roster page; for example, 30 filtered players give three pages of 14, 14 and
    /// 2 rows.
    /// </summary>
    public const int PlayerPageSize = 14;
    /// <summary>
    /// Cap on RecentActivity; LogActivity drops the oldest entries beyond this count.
    /// </summary>
    public const int MaxActivityEntries = 12;
    public const int MaxMessageHistory = 100;
    /// <summary>
    /// Sentinel filter value that MatchesOrNone treats as "field is blank or whitespace" instead of
    /// a literal value to compare.
    /// </summary>
    public const string NoneFilterValue = "(none)";

    private readonly WhoViewModel _who;
    private readonly ChatState _chat;
    private readonly PartyState? _party;
    private int _selectedTabIndex;
    private WhoSortMode _playerSortMode;
    private int _playerPageIndex;
    /// <summary>
    /// Keyed by the exact, case-sensitive player name, with a null name stored as empty. Reusing
    /// instances lets IsSelected survive the recomputed sequences. OnWhoRowsChanged removes entries
    /// for names no longer present.
    /// </summary>
    private readonly Dictionary<string, SocialPlayerRow> _rowCache = new(StringComparer.Ordinal);
    private SocialPlayerRow? _selectedPlayer;
    private string _playersSearchText = string.Empty;
    /// <summary>
    /// Each filter holds either its "All ..." label, meaning no filtering, a concrete value, or
    /// NoneFilterValue. The label strings here must match the ones used in the setters,
    /// FilteredPlayers, Clear and RebuildFilterLists exactly.
    /// </summary>
    private string _raceFilter = "All Races";
    private string _classFilter = "All Classes";
    private string _guildFilter = "All Guilds";
    private string _factionFilter = "All Factions";

    private SocialOrgRow? _selectedGuild;
    private SocialOrgRow? _selectedSect;
    private string _statusMessage = string.Empty;
    private SocialChannelRow? _selectedChannel;
    private string _channelMessage = string.Empty;
    private readonly ObservableCollection<SocialConversation> _conversations = new();
    private SocialConversation? _selectedConversation;
    private string _tellTargetText = string.Empty;
    private string _tellComposeText = string.Empty;

    /// <summary>
    /// Option lists filled by RebuildFilterLists: the "All ..." label first, then the distinct
    /// non-blank values from the current who rows.
    /// </summary>
    public ObservableCollection<string> RaceFilters { get; } = new();

    public ObservableCollection<string> ClassFilters { get; } = new();

    public ObservableCollection<string> GuildFilters { get; } = new();

    public ObservableCollection<string> FactionFilters { get; } = new();

    /// <summary>
    /// Fixed lists that are not derived from who rows; the selection is tracked by reference
    /// through SelectedGuild and SelectedSect.
    /// </summary>
    public ObservableCollection<SocialOrgRow> Guilds { get; } = new()
    {
        new SocialOrgRow("mercenaries_guild", "Mercenaries Guild", false),
        new SocialOrgRow("merchants_guild", "Merchants Guild", false),
        new SocialOrgRow("adventurers_guild", "Adventurers Guild", false),
        new SocialOrgRow("shadow_syndicate", "Shadow Syndicate", false),
    };

    public ObservableCollection<SocialOrgRow> Sects { get; } = new()
    {
        new SocialOrgRow("order_of_light", "Order of Light", true),
        new SocialOrgRow("keepers_of_flame", "Keepers of the Flame", true),
        new SocialOrgRow("house_of_shadow", "House of Shadow", true),
        new SocialOrgRow("crimson_circle", "Crimson Circle", true),
    };

    public ObservableCollection<SocialFriendEntry> Friends { get; } = new();

    public ObservableCollection<SocialFriendEntry> Ignored { get; } = new();

    /// <summary>
    /// Starts with a single entry, which the constructor selects, so CanSendChannelMessage
    /// initially depends only on the message text.
    /// </summary>
    public ObservableCollection<SocialChannelRow> Channels { get; } = new()
    {
        new SocialChannelRow("Public", "public", "Server-wide chat — 'public <message>'."),
    };

    /// <summary>
    /// Ordered newest first, because LogActivity inserts at index 0 and trims from the end.
    /// </summary>
    public ObservableCollection<SocialActivityEntry> RecentActivity { get; } = new();

    public SocialViewModel(WhoViewModel who, ChatState chat, PartyState? party = null)
    {
        _who = who ?? throw new ArgumentNullException(nameof(who));
        _chat = chat ?? throw new ArgumentNullException(nameof(chat));
        _party = party;
        // The guard leaves the selection null if the channel list were empty.
        _selectedChannel = Channels.Count > 0 ? Channels[0] : null;
        // Filter lists are built before the first notifications so that FilteredPlayers is read
        // against valid filter values. The Rows subscription comes last, so every later change
        // prunes the cache and re-notifies through OnWhoRowsChanged.
        RebuildFilterLists();
        RebuildPlayers();
        _who.Rows.CollectionChanged += (_, _) => OnWhoRowsChanged();
    }

    public WhoViewModel Who => _who;

    public ChatState Chat => _chat;

    public PartyState? Party => _party;

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (_selectedTabIndex == value)
            {
                return;
            }

            // OpenTellConversation sets this to 1 to bring up the tells view.
            _selectedTabIndex = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Lazily evaluated on every enumeration. Names on the ignore list are skipped
    /// case-insensitively, and each remaining record maps through the cache, so the same exact name
    /// always yields the same row instance.
    /// </summary>
    public IEnumerable<SocialPlayerRow> VisiblePlayers =>
        _who.Rows.Where(r => !IsIgnored(r.Name)).Select(GetOrCreateRow);

    public IEnumerable<SocialPlayerRow> FilteredPlayers
    {
        get
        {
            IEnumerable<SocialPlayerRow> seq = VisiblePlayers;

            if (!string.IsNullOrWhiteSpace(_playersSearchText))
            {
                // The search is a case-insensitive substring match over six fields, so "mor" keeps
                // a player named "Morgan" and anyone whose faction is "Mordrath".
                var search = _playersSearchText.Trim().ToLowerInvariant();
                seq = seq.Where(r =>
                    r.Name.ToLowerInvariant().Contains(search) ||
                    r.Race.ToLowerInvariant().Contains(search) ||
                    r.Profession.ToLowerInvariant().Contains(search) ||
                    r.Guild.ToLowerInvariant().Contains(search) ||
                    r.Sect.ToLowerInvariant().Contains(search) ||
                    r.Faction.ToLowerInvariant().Contains(search));
            }

            // Each filter is skipped while it holds its "All ..." label; active filters combine
            // with AND.
            if (_raceFilter != "All Races")
            {
                seq = seq.Where(r => MatchesOrNone(r.Race, _raceFilter));
            }

            if (_classFilter != "All Classes")
            {
                seq = seq.Where(r => MatchesOrNone(r.Profession, _classFilter));
            }

            if (_guildFilter != "All Guilds")
            {
                seq = seq.Where(r => MatchesOrNone(r.Guild, _guildFilter));
            }

            if (_factionFilter != "All Factions")
            {
                seq = seq.Where(r => MatchesOrNone(r.Faction, _factionFilter));
            }

            // Level mode puts the highest level first and breaks ties by case-insensitive name.
            // Levels 10 "bob", 10 "Alice" and 12 "Zed" give Zed, Alice, bob. Any other mode sorts
            // by name only.
            seq = _playerSortMode == WhoSortMode.Level
                ? seq.OrderByDescending(r => r.Level).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                : seq.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase);

            // Materialized into a list, so each read returns a fresh snapshot. PlayerPageCount,
            // PlayersHeaderText and the other readers each run the whole pipeline again.
            return seq.ToList();
        }
    }

    public IEnumerable<SocialPlayerRow> PagedPlayers
    {
        get
        {
            var filtered = FilteredPlayers.ToList();
            // Clamping makes a stale index past the end show the last page. With 20 rows there are
            // 2 pages, so index 5 becomes page 1, which shows rows 14 through 19.
            var page = Math.Clamp(_playerPageIndex, 0, Math.Max(0, PlayerPageCount - 1));
            return filtered.Skip(page * PlayerPageSize).Take(PlayerPageSize);
        }
    }

    public int PlayerPageCount =>
        Math.Max(1, (int)Math.Ceiling(FilteredPlayers.Count() / (double)PlayerPageSize));

    /// <summary>
    /// One-based display number, clamped the same way PagedPlayers clamps, so both agree even when
    /// _playerPageIndex is stale.
    /// </summary>
    public int PlayerPageNumber => Math.Clamp(_playerPageIndex, 0, Math.Max(0, PlayerPageCount - 1)) + 1;

    public string PlayersHeaderText => $"Online Players ({FilteredPlayers.Count()})";

    public bool HasFilteredPlayers => FilteredPlayers.Any();

    public bool HasOnlinePlayers => VisiblePlayers.Any();

    /// <summary>True when the online / filtered player list has no rows to show.</summary>
    public bool ShowRosterEmpty => !HasFilteredPlayers;

    /// <summary>
    /// Tells the case where filters hide everyone apart from the case where no non-ignored player
    /// is online.
    /// </summary>
    public string RosterEmptyTitle => HasOnlinePlayers ? "No adventurers match" : "The realms are quiet";

    public string RosterEmptyText => HasOnlinePlayers
        ? "No one in the living roster matches the current search and filters."
        : "No characters are currently online. Connect to Keystone to see the realm roster.";

    /// <summary>
    /// Counts players after ignored names are removed, not the raw who rows.
    /// </summary>
    public int OnlinePlayerCount => VisiblePlayers.Count();

    public string OnlinePlayerCountText =>
        OnlinePlayerCount == 1 ? "1 adventurer online" : $"{OnlinePlayerCount} adventurers online";

    /// <summary>Compact faction split counts for the roster header (e.g. Valorian 4  ·  Mordrath 12).</summary>
    public string FactionBalanceText
    {
        get
        {
            // Groups blank factions as "Unaffiliated" and compares trimmed names
            // case-insensitively. Groups are ordered by count descending, then by name. For
            // example, 12 Mordrath, 4 Valorian and one blank give "Mordrath 12  ·  Valorian 4  ·
            // Unaffiliated 1".
            var online = VisiblePlayers.ToList();
            if (online.Count == 0)
            {
                return "No active adventurers";
            }

            var groups = online
                .GroupBy(
                    r => string.IsNullOrWhiteSpace(r.Faction) ? "Unaffiliated" : r.Faction.Trim(),
                    StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => $"{g.Key} {g.Count()}");

            return string.Join("  ·  ", groups);
        }
    }

    public WhoSortMode PlayerSortMode
    {
        get => _playerSortMode;
        set
        {
            if (_playerSortMode == value)
            {
                return;
            }

            _playerSortMode = value;
            OnPropertyChanged();
            // Any change of sort order sends the view back to the first page.
            ResetPlayerPageAndNotify();
        }
    }

    public string PlayersSearchText
    {
        get => _playersSearchText;
        set
        {
            // Null is treated as empty before the comparison, so assigning null to an empty search
            // raises nothing.
            if (_playersSearchText == (value ?? string.Empty))
            {
                return;
            }

            _playersSearchText = value ?? string.Empty;
            OnPropertyChanged();
            ResetPlayerPageAndNotify();
        }
    }

    public string RaceFilter
    {
        get => _raceFilter;
        set
        {
            // Null maps to the "All ..." label, meaning no filter. This setter and the three
            // filter setters below it reset paging on every real change.
            if (_raceFilter == (value ?? "All Races"))
            {
                return;
            }

            _raceFilter = value ?? "All Races";
            OnPropertyChanged();
            ResetPlayerPageAndNotify();
        }
    }

    public string ClassFilter
    {
        get => _classFilter;
        set
        {
            if (_classFilter == (value ?? "All Classes"))
            {
                return;
            }

            _classFilter = value ?? "All Classes";
            OnPropertyChanged();
            ResetPlayerPageAndNotify();
        }
    }

    public string GuildFilter
    {
        get => _guildFilter;
        set
        {
            if (_guildFilter == (value ?? "All Guilds"))
            {
                return;
            }

            _guildFilter = value ?? "All Guilds";
            OnPropertyChanged();
            ResetPlayerPageAndNotify();
        }
    }

    public string FactionFilter
    {
        get => _factionFilter;
        set
        {
            if (_factionFilter == (value ?? "All Factions"))
            {
                return;
            }

            _factionFilter = value ?? "All Factions";
            OnPropertyChanged();
            ResetPlayerPageAndNotify();
        }
    }

    public SocialPlayerRow? SelectedPlayer
    {
        get => _selectedPlayer;
        set
        {
            // Compared by reference, which works because the cache hands out one instance per
            // name. The old row's IsSelected is cleared before the new row is flagged, so through
            // this setter only the current selection carries the flag.
            if (ReferenceEquals(_selectedPlayer, value))
            {
                return;
            }

            if (_selectedPlayer is not null)
            {
                _selectedPlayer.IsSelected = false;
            }

            _selectedPlayer = value;
            if (_selectedPlayer is not null)
            {
                _selectedPlayer.IsSelected = true;
            }

            // The summary properties are computed from _selectedPlayer, so each one is raised here
            // by name.
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedPlayer));
            OnPropertyChanged(nameof(SelectedPlayerSummary));
            OnPropertyChanged(nameof(SelectedPlayerFaction));
            OnPropertyChanged(nameof(SelectedPlayerGuild));
            OnPropertyChanged(nameof(SelectedPlayerSect));
        }
    }

    public bool HasSelectedPlayer => _selectedPlayer is not null;

    public string SelectedPlayerSummary => _selectedPlayer is null
        ? string.Empty
        : $"Level {_selectedPlayer.Level} {_selectedPlayer.Race} {_selectedPlayer.Profession}";

    public string SelectedPlayerFaction => _selectedPlayer is null
        ? string.Empty
        : "Faction: " + (string.IsNullOrWhiteSpace(_selectedPlayer.Faction) ? "Unaffiliated" : _selectedPlayer.Faction);

    public string SelectedPlayerGuild => _selectedPlayer is null
        ? string.Empty
        : "Guild: " + _selectedPlayer.GuildDisplay;

    public string SelectedPlayerSect => _selectedPlayer is null
        ? string.Empty
        : "Sect: " + _selectedPlayer.SectDisplay;

    public void SelectPlayer(SocialPlayerRow? row)
    {
        // Acts as a toggle: passing the row that is already selected clears the selection.
        SelectedPlayer = ReferenceEquals(SelectedPlayer, row) ? null : row;
    }

    public void PrevPlayerPage()
    {
        // Already on the first page, so there is nothing to do.
        if (_playerPageIndex <= 0)
        {
            return;
        }

        _playerPageIndex--;
        NotifyPlayerPaging();
    }

    public void NextPlayerPage()
    {
        // PlayerPageCount re-runs the filter here. With 2 pages and the index at 1, the call
        // returns without change.
        if (_playerPageIndex >= PlayerPageCount - 1)
        {
            return;
        }

        _playerPageIndex++;
        NotifyPlayerPaging();
    }

    public IReadOnlyList<SocialNearbyGroup> NearbyGroups
    {
        get
        {
            // The two named factions come first in this fixed order, and every other group follows
            // in ordinal name order. Unlike FactionBalanceText, this grouping is case-sensitive
            // and untrimmed. Unaffiliated, Mordrath and Valorian sort as Valorian, Mordrath,
            // Unaffiliated.
            string[] order = { "Valorian", "Mordrath" };
            return VisiblePlayers
                .GroupBy(p => string.IsNullOrWhiteSpace(p.Faction) ? "Unaffiliated" : p.Faction)
                .OrderBy(g =>
                {
                    var idx = Array.IndexOf(order, g.Key);
                    // Unlisted keys get order.Length, which places them after both named factions.
                    return idx < 0 ? order.Length : idx;
                })
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new SocialNearbyGroup(g.Key, g.ToList()))
                .ToList();
        }
    }

    /// <summary>
    /// True whenever any non-ignored player is visible, because every visible player falls into
    /// some group.
    /// </summary>
    public bool HasNearby => NearbyGroups.Count > 0;

    /// <summary>
    /// Read straight from ChatState; this class raises no change notification for it.
    /// </summary>
    public bool HasPartyRoster => _chat.HasPartyRoster;

    public SocialOrgRow? SelectedGuild
    {
        get => _selectedGuild;
        set
        {
            if (!ReferenceEquals(_selectedGuild, value))
            {
                _selectedGuild = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelectedGuild));
            }
        }
    }

    public bool HasSelectedGuild => _selectedGuild is not null;

    public SocialOrgRow? SelectedSect
    {
        get => _selectedSect;
        set
        {
            if (!ReferenceEquals(_selectedSect, value))
            {
                _selectedSect = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelectedSect));
            }
        }
    }

    public bool HasSelectedSect => _selectedSect is not null;

    public ObservableCollection<SocialConversation> Conversations => _conversations;

    public SocialConversation? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            if (ReferenceEquals(_selectedConversation, value))
            {
                return;
            }

            // The outgoing conversation is also marked read. ReceiveTell does not check the
            // selection, so tells that arrived while that conversation was open count as unread
            // until it is left.
            _selectedConversation?.MarkRead();
            _selectedConversation = value;
            _selectedConversation?.MarkRead();
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalUnread));
            OnPropertyChanged(nameof(HasSelectedConversation));
            OnPropertyChanged(nameof(SelectedConversationName));
            OnPropertyChanged(nameof(CanSendTell));
        }
    }

    public bool HasSelectedConversation => _selectedConversation is not null;

    public string SelectedConversationName => _selectedConversation?.OtherName ?? string.Empty;

    /// <summary>
    /// Summed on every read; it is re-raised after ReceiveTell and after each selection change.
    /// </summary>
    public int TotalUnread => _conversations.Sum(c => c.UnreadCount);

    public string TellTargetText
    {
        get => _tellTargetText;
        set
        {
            if (_tellTargetText == (value ?? string.Empty))
            {
                return;
            }

            _tellTargetText = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSendTell));
        }
    }

    public string TellComposeText
    {
        get => _tellComposeText;
        set
        {
            if (_tellComposeText == (value ?? string.Empty))
            {
                return;
            }

            _tellComposeText = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSendTell));
        }
    }

    /// <summary>
    /// Needs only a non-blank target and text; no conversation has to exist yet.
    /// </summary>
    public bool CanSendTell =>
        !string.IsNullOrWhiteSpace(_tellTargetText) && !string.IsNullOrWhiteSpace(_tellComposeText);

    public SocialConversation GetOrCreateConversation(string name)
    {
        // Names are trimmed and matched case-insensitively, so "Bob" and " bob" share one thread.
        // A new thread keeps the trimmed spelling first seen. A blank name throws.
        var trimmed = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new ArgumentException("name must not be empty", nameof(name));
        }

        var existing = _conversations.FirstOrDefault(c =>
            string.Equals(c.OtherName, trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var created = new SocialConversation(trimmed);
        _conversations.Add(created);
        OnPropertyChanged(nameof(HasConversations));
        return created;
    }

    public void ReceiveTell(string sender, string text, DateTime timestamp)
    {
        // A blank sender throws through GetOrCreateConversation. The untrimmed sender is passed to
        // AddIncoming as given.
        GetOrCreateConversation(sender).AddIncoming(sender, text, timestamp);
        OnPropertyChanged(nameof(TotalUnread));
    }

    public void SendTellComplete(string target, string text, DateTime timestamp)
    {
        // TotalUnread is not re-raised here because only outgoing text is added.
        GetOrCreateConversation(target).AddOutgoing(text, timestamp);
    }

    /// <summary>
    /// Open a tell thread for a player (Who Players DM button), focus the Tells tab, and
    /// pre-fill the compose target. Does not send a message.
    /// </summary>
    public SocialConversation OpenTellConversation(string playerName)
    {
        // The thread is created and selected before the tab switch. TellTargetText receives
        // playerName untrimmed, while the thread uses the trimmed name.
        var conversation = GetOrCreateConversation(playerName);
        SelectedConversation = conversation;
        SelectedTabIndex = 1;
        TellTargetText = playerName;
        return conversation;
    }

    public bool HasConversations => _conversations.Count > 0;

    /// <summary>
    /// For example, five friends with two online give "Friends (2/5)".
    /// </summary>
    public string FriendsHeaderText => $"Friends ({Friends.Count(f => f.IsOnline)}/{Friends.Count})";

    public bool HasFriends => Friends.Count > 0;

    public bool AddFriend(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        // Duplicates are checked case-insensitively and rejected with false, so the list holds one
        // entry per name.
        if (Friends.Any(f => string.Equals(f.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        Friends.Add(new SocialFriendEntry(trimmed)
        {
            IsOnline = _who.Rows.Any(r => string.Equals(r.Name, trimmed, StringComparison.OrdinalIgnoreCase)),
        });
        OnPropertyChanged(nameof(FriendsHeaderText));
        OnPropertyChanged(nameof(HasFriends));
        return true;
    }

    public bool RemoveFriend(SocialFriendEntry? entry)
    {
        // Returns false for null or for an entry that is not in the list, and raises nothing in
        // either case.
        if (entry is null || !Friends.Remove(entry))
        {
            return false;
        }

        OnPropertyChanged(nameof(FriendsHeaderText));
        OnPropertyChanged(nameof(HasFriends));
        return true;
    }

    public bool HasIgnored => Ignored.Count > 0;

    public string IgnoredHeaderText => $"Ignored players ({Ignored.Count})";

    /// <summary>
    /// Compares the given name case-insensitively without trimming it.
    /// </summary>
    public bool IsIgnored(string name) =>
        Ignored.Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool AddIgnored(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || IsIgnored(trimmed))
        {
            return false;
        }

        Ignored.Add(new SocialFriendEntry(trimmed));
        OnPropertyChanged(nameof(HasIgnored));
        OnPropertyChanged(nameof(IgnoredHeaderText));
        // Ignoring someone changes VisiblePlayers, so paging resets and every roster-derived
        // property is re-raised, including NearbyGroups.
        ResetPlayerPageAndNotify();
        OnPropertyChanged(nameof(NearbyGroups));
        OnPropertyChanged(nameof(HasNearby));
        return true;
    }

    public bool RemoveIgnored(SocialFriendEntry? entry)
    {
        if (entry is null || !Ignored.Remove(entry))
        {
            return false;
        }

        OnPropertyChanged(nameof(HasIgnored));
        OnPropertyChanged(nameof(IgnoredHeaderText));
        ResetPlayerPageAndNotify();
        OnPropertyChanged(nameof(NearbyGroups));
        OnPropertyChanged(nameof(HasNearby));
        return true;
    }

    public SocialChannelRow? SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            // Compared by reference; a change re-evaluates CanSendChannelMessage.
            if (!ReferenceEquals(_selectedChannel, value))
            {
                _selectedChannel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSendChannelMessage));
            }
        }
    }

    public string ChannelMessage
    {
        get => _channelMessage;
        set
        {
            if (_channelMessage == (value ?? string.Empty))
            {
                return;
            }

            _channelMessage = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSendChannelMessage));
        }
    }

    /// <summary>
    /// Needs a selected channel and a message that is not whitespace only.
    /// </summary>
    public bool CanSendChannelMessage =>
        _selectedChannel is not null && !string.IsNullOrWhiteSpace(_channelMessage);

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage == (value ?? string.Empty))
            {
                return;
            }

            _statusMessage = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public bool HasRecentActivity => RecentActivity.Count > 0;

    public void LogActivity(string iconFileName, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Plain file names are appended to the fixed pack URI of the Social assets folder. Values
        // that already start with "pack:" are used unchanged.
        var iconUri = iconFileName.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)
            ? iconFileName
            : "pack://application:,,,/Portal.UI;component/Assets/Social/" + iconFileName;
        // New entries go in at the top and are stamped with the UTC time.
        RecentActivity.Insert(0, new SocialActivityEntry(iconUri, text, DateTime.UtcNow));
        // Trims from the end, so the oldest entries go first. A 13th insert leaves 12 entries.
        while (RecentActivity.Count > MaxActivityEntries)
        {
            RecentActivity.RemoveAt(RecentActivity.Count - 1);
        }

        OnPropertyChanged(nameof(HasRecentActivity));
    }

    public void LogQuestResult(QuestResultPayload? payload)
    {
        // Only successful results whose action is "complete", compared case-insensitively, are
        // logged. Failures and other actions are ignored.
        if (payload is null || !payload.Success)
        {
            return;
        }

        if (!string.Equals(payload.Action, "complete", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A blank server message falls back to a generic completion line; any other message is
        // trimmed.
        var message = string.IsNullOrWhiteSpace(payload.Message)
            ? "Completed a quest."
            : payload.Message.Trim();
        LogActivity("activity_quest.png", message);
    }

    public void RefreshPlayersFromWho()
    {
        // Does the same as OnWhoRowsChanged except the cache pruning and the dropping of a
        // departed selection.
        RebuildFilterLists();
        RebuildPlayers();
        UpdateFriendOnlineStatus();
    }

    public void Clear()
    {
        // Clearing the selection through the setter also clears the row's IsSelected flag.
        SelectedPlayer = null;
        // Backing fields are written directly to avoid each setter's repeated page reset, and each
        // property is then raised once. The filter option lists, friend and ignore lists and
        // conversations stay in place; friends are only marked offline.
        _playerPageIndex = 0;
        _playersSearchText = string.Empty;
        _raceFilter = "All Races";
        _classFilter = "All Classes";
        _guildFilter = "All Guilds";
        _factionFilter = "All Factions";
        OnPropertyChanged(nameof(PlayersSearchText));
        OnPropertyChanged(nameof(RaceFilter));
        OnPropertyChanged(nameof(ClassFilter));
        OnPropertyChanged(nameof(GuildFilter));
        OnPropertyChanged(nameof(FactionFilter));
        NotifyPlayerPaging();
        RecentActivity.Clear();
        OnPropertyChanged(nameof(HasRecentActivity));
        foreach (var friend in Friends)
        {
            friend.IsOnline = false;
        }

        OnPropertyChanged(nameof(FriendsHeaderText));
    }

    private SocialPlayerRow GetOrCreateRow(WhoRecord record)
    {
        // The first record seen for a name builds the row. Later records with that exact name get
        // the cached row back without it being rebuilt.
        var name = record.Name ?? string.Empty;
        if (!_rowCache.TryGetValue(name, out var row))
        {
            row = new SocialPlayerRow(record);
            _rowCache[name] = row;
        }

        return row;
    }

    private void OnWhoRowsChanged()
    {
        // Drop cache entries and selection for players that have logged off.
        var live = new HashSet<string>(
            _who.Rows.Select(r => r.Name ?? string.Empty),
            StringComparer.Ordinal);
        // ToList snapshots the keys to remove before the dictionary is changed.
        foreach (var key in _rowCache.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _rowCache.Remove(key);
        }

        // Cleared through the setter so that IsSelected and the summary notifications are handled
        // too.
        if (_selectedPlayer is not null && !live.Contains(_selectedPlayer.Name))
        {
            SelectedPlayer = null;
        }

        // Filter lists are rebuilt before the player notifications. A filter whose value
        // disappeared falls back to its "All ..." label before FilteredPlayers is read again.
        RebuildFilterLists();
        RebuildPlayers();
        UpdateFriendOnlineStatus();
    }

    private void RebuildPlayers()
    {
        // Only raises notifications; the roster itself is recomputed when bindings read it again.
        OnPropertyChanged(nameof(VisiblePlayers));
        OnPropertyChanged(nameof(HasOnlinePlayers));
        OnPropertyChanged(nameof(OnlinePlayerCount));
        OnPropertyChanged(nameof(OnlinePlayerCountText));
        OnPropertyChanged(nameof(FactionBalanceText));
        OnPropertyChanged(nameof(ShowRosterEmpty));
        OnPropertyChanged(nameof(RosterEmptyTitle));
        OnPropertyChanged(nameof(RosterEmptyText));
        ResetPlayerPageAndNotify();
        OnPropertyChanged(nameof(NearbyGroups));
        OnPropertyChanged(nameof(HasNearby));
    }

    private void ResetPlayerPageAndNotify()
    {
        // Every caller that changes the roster contents or its filtering returns to the first
        // page.
        _playerPageIndex = 0;
        NotifyPlayerPaging();
    }

    private void NotifyPlayerPaging()
    {
        // Raises every roster-derived property, because each is computed on read. Every listener
        // then re-runs the filter pipeline.
        OnPropertyChanged(nameof(PagedPlayers));
        OnPropertyChanged(nameof(PlayerPageCount));
        OnPropertyChanged(nameof(PlayerPageNumber));
        OnPropertyChanged(nameof(PlayersHeaderText));
        OnPropertyChanged(nameof(FilteredPlayers));
        OnPropertyChanged(nameof(HasFilteredPlayers));
        OnPropertyChanged(nameof(HasOnlinePlayers));
        OnPropertyChanged(nameof(OnlinePlayerCount));
        OnPropertyChanged(nameof(OnlinePlayerCountText));
        OnPropertyChanged(nameof(FactionBalanceText));
        OnPropertyChanged(nameof(ShowRosterEmpty));
        OnPropertyChanged(nameof(RosterEmptyTitle));
        OnPropertyChanged(nameof(RosterEmptyText));
        OnPropertyChanged(nameof(VisiblePlayers));
        OnPropertyChanged(nameof(NearbyGroups));
    }

    private void RebuildFilterLists()
    {
        // Duplicates are removed case-insensitively, keeping the first spelling seen. The sort is
        // ordinal, so "Orc" comes before "elf". Values come from all who rows, ignored players
        // included.
        var races = _who.Rows
            .Select(r => r.Race)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.Ordinal)
            .ToList();
        var classes = _who.Rows
            .Select(r => r.Profession)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.Ordinal)
            .ToList();
        var guilds = _who.Rows
            .Select(r => r.Guild)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.Ordinal)
            .ToList();
        var factions = _who.Rows
            .Select(r => r.Faction)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.Ordinal)
            .ToList();

        // The assign lambdas write the backing fields directly, so a fallback here raises no
        // PropertyChanged for the filter property itself.
        RefillFilterList(RaceFilters, "All Races", races, _raceFilter, v => _raceFilter = v);
        RefillFilterList(ClassFilters, "All Classes", classes, _classFilter, v => _classFilter = v);
        RefillFilterList(GuildFilters, "All Guilds", guilds, _guildFilter, v => _guildFilter = v);
        RefillFilterList(FactionFilters, "All Factions", factions, _factionFilter, v => _factionFilter = v);
    }

    private static void RefillFilterList(
        ObservableCollection<string> list,
        string allLabel,
        IReadOnlyList<string> values,
        string current,
        Action<string> assign)
    {
        // Cleared and refilled rather than merged, so the "All ..." label is always at index 0.
        list.Clear();
        list.Add(allLabel);
        foreach (var v in values)
        {
            list.Add(v);
        }

        // A current value is kept when it is present in any casing: "elf" survives if "Elf" is
        // listed. NoneFilterValue is never among the values, so it also falls back here.
        if (current != allLabel && !values.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            assign(allLabel);
        }
    }

    private void UpdateFriendOnlineStatus()
    {
        // Matching here is case-insensitive, unlike the ordinal cache pruning.
        var onlineNames = new HashSet<string>(
            _who.Rows.Select(r => r.Name ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);
        foreach (var friend in Friends)
        {
            // Every friend is reassessed; a name missing from the rows sets the friend offline.
            friend.IsOnline = onlineNames.Contains(friend.Name);
        }

        OnPropertyChanged(nameof(FriendsHeaderText));
    }

    private static bool MatchesOrNone(string value, string filter)
    {
        // The "(none)" filter matches blank or whitespace values. Any other filter needs
        // case-insensitive equality, so "elf" matches "Elf".
        if (filter == NoneFilterValue)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        return string.Equals(value, filter, StringComparison.OrdinalIgnoreCase);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name, which is how the
    /// setters raise their own change.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
