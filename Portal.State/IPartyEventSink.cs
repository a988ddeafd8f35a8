/*
 * Defines a receiver for party protocol messages, with one method per payload: status, roster,
 * invite, member joined and member left.
 */
using Portal.Protocol;

namespace Portal.State;

public interface IPartyEventSink
{
    void ApplyStatus(PartyStatusPayload payload);
    void ApplyRoster(PartyRosterResponse payload);
    void ApplyInvite(PartyInviteResponse payload);
    void ApplyMemberJoined(PartyMemberJoined payload);
    void ApplyMemberLeft(PartyMemberLeft payload);
}
