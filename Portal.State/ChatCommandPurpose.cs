/*
 * Two purposes a chat command can serve: chat or roster.
 */
namespace Portal.State;

public enum ChatCommandPurpose
{
    Chat,
    Roster,
}
