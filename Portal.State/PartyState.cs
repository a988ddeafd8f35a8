/*
 * Holds the client's view of party membership and raises property-change notifications so bound
 * views can refresh. Server payloads arrive through the Apply methods, which write private setters
 * that notify for their own property and for dependent ones. StatusText, LeaderName and
 * InviteDisplay have no setter, so each Apply method raises them itself after its writes. Clear
 * resets every field to its empty state and notifies all of them. The two member lists are never
 * null, because null input is replaced with an empty array.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Portal.Protocol;

namespace Portal.State;

public sealed class PartyState : INotifyPropertyChanged, IPartyEventSink
{
    private bool _inParty;
    private string? _partyId;
    private IReadOnlyList<PartyStatusMember> _statusMembers = Array.Empty<PartyStatusMember>();
    private IReadOnlyList<PartyMemberEntry> _roster = Array.Empty<PartyMemberEntry>();
    private PartyInviteResponse? _pendingInvite;
    private string? _lastEvent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool InParty
    {
        get => _inParty;
        // Equal values return early so no notification fires; MemberCount is raised here as well.
        private set
        {
            if (_inParty == value)
            {
                return;
            }

            _inParty = value;
            Raise(nameof(InParty));
            Raise(nameof(MemberCount));
        }
    }

    public string? PartyId
    {
        get => _partyId;
        private set
        {
            if (_partyId == value)
            {
                return;
            }

            _partyId = value;
            Raise(nameof(PartyId));
        }
    }

    public IReadOnlyList<PartyStatusMember> StatusMembers
    {
        get => _statusMembers;
        // Unlike the flag setters, this raises on every assignment, even of the same list, and
        // also raises MemberCount, which counts these members.
        private set
        {
            _statusMembers = value ?? Array.Empty<PartyStatusMember>();
            Raise(nameof(StatusMembers));
            Raise(nameof(MemberCount));
        }
    }

    public IReadOnlyList<PartyMemberEntry> Roster
    {
        get => _roster;
        private set
        {
            _roster = value ?? Array.Empty<PartyMemberEntry>();
            Raise(nameof(Roster));
        }
    }

    public PartyInviteResponse? PendingInvite
    {
        get => _pendingInvite;
        private set
        {
            _pendingInvite = value;
            Raise(nameof(PendingInvite));
            Raise(nameof(HasPendingInvite));
        }
    }

    /// <summary>
    /// Raised by the PendingInvite setter, since it has no setter of its own.
    /// </summary>
    public bool HasPendingInvite => _pendingInvite is not null;

    public string? LastEvent
    {
        get => _lastEvent;
        private set
        {
            if (_lastEvent == value)
            {
                return;
            }

            _lastEvent = value;
            Raise(nameof(LastEvent));
        }
    }

    public int MemberCount => _statusMembers.Count;

    /// <summary>
    /// A null or blank PartyId leaves a trailing space, giving "In party ".
    /// </summary>
    public string StatusText =>
        InParty
            ? $"In party {(string.IsNullOrWhiteSpace(PartyId) ? string.Empty : PartyId)}"
            : "Not currently in a party.";

    /// <summary>
    /// Status members take priority: the first status leader's name is used, else the first roster
    /// leader's name, else "None".
    /// </summary>
    public string LeaderName =>
        _statusMembers.FirstOrDefault(m => m.IsLeader)?.CharacterName
        ?? _roster.FirstOrDefault(m => m.IsLeader)?.Name
        ?? "None";

    public string InviteDisplay =>
        _pendingInvite is null
            ? "No pending invitation."
            : string.IsNullOrWhiteSpace(_pendingInvite.InviterName)
                ? "Party invitation pending."
                : $"{_pendingInvite.InviterName} invited you to a party.";

    public void ApplyStatus(PartyStatusPayload? payload)
    {
        if (payload is null)
        {
            return;
        }

        InParty = payload.InParty;
        // Blank ids are stored as null so that StatusText treats them as absent.
        PartyId = string.IsNullOrWhiteSpace(payload.PartyId) ? null : payload.PartyId;
        StatusMembers = payload.Members;
        // Leaving a party empties the roster, while joining keeps the old roster until ApplyRoster
        // replaces it.
        if (!payload.InParty)
        {
            Roster = Array.Empty<PartyMemberEntry>();
        }

        // These computed texts read the fields just written, so they must be raised after those
        // writes.
        Raise(nameof(StatusText));
        Raise(nameof(LeaderName));
    }

    public void ApplyRoster(PartyRosterResponse? payload)
    {
        if (payload is null)
        {
            return;
        }

        Roster = payload.Members;
        // An empty roster or a blank id keeps the current PartyId instead of overwriting it.
        if (payload.Members.Length > 0 && !string.IsNullOrWhiteSpace(payload.PartyId))
        {
            PartyId = payload.PartyId;
        }

        Raise(nameof(StatusText));
        Raise(nameof(LeaderName));
    }

    public void ApplyInvite(PartyInviteResponse? payload)
    {
        if (payload is null)
        {
            return;
        }

        // A null Accepted marks an unanswered invitation and stores it, false clears it, and true
        // leaves PendingInvite unchanged.
        if (payload.Accepted is null)
        {
            PendingInvite = payload;
        }
        else if (payload.Accepted == false)
        {
            PendingInvite = null;
        }

        // The message is taken even when null, which clears LastEvent.
        LastEvent = payload.Message;
        Raise(nameof(InviteDisplay));
    }

    public void ApplyMemberJoined(PartyMemberJoined? payload)
    {
        // The payload's own Message wins; otherwise a sentence is built from Name.
        LastEvent = payload?.Message ?? $"{payload?.Name} joined the party.";
    }

    public void ApplyMemberLeft(PartyMemberLeft? payload)
    {
        LastEvent = payload?.Message ?? $"{payload?.Name} left the party.";
    }

    /// <summary>
    /// Each setter notifies for its own property, and the three computed texts are raised
    /// afterwards.
    /// </summary>
    public void Clear()
    {
        InParty = false;
        PartyId = null;
        StatusMembers = Array.Empty<PartyStatusMember>();
        Roster = Array.Empty<PartyMemberEntry>();
        PendingInvite = null;
        LastEvent = null;
        Raise(nameof(StatusText));
        Raise(nameof(LeaderName));
        Raise(nameof(InviteDisplay));
    }

    /// <summary>
    /// With no argument, the caller's member name is used; every call here passes an explicit name.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
